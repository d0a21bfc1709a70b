/*
 * Sets a toggle's on state; isIgnorable defaults to false when omitted.
 */
namespace XR.UI
{
    public interface ITSToggle
    {
        void SetToggleState(bool isOn, bool isIgnorable = false);
    }
}
