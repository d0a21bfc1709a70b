/*
 * Sorts CAD files using the base sorter, with ascending name as the default order.
 */
using XR.External;

namespace XR.ModelSelect
{
    public class CADFileSorter : BaseCADFileSorter
    {
        public CADFileSorter(SortType sortType = SortType.NameAsc) : base(sortType)
        {
        }
    }
}
