/*
 * Common base for listing entries; SelectableType defaults to None unless overridden.
 */
namespace XR.External
{
    public abstract class ModelListingSelectable
    {
        public virtual EModelListingSelectableType SelectableType => EModelListingSelectableType.None;
    }
}
