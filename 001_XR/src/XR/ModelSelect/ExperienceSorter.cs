/*
 * Non-generic comparer that orders Experience objects by name, modified date or file size, in
 * either direction.
 */
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
    public class ExperienceSorter : IComparer
    {
        SortType _sortType;

        public ExperienceSorter(SortType sortType)
        {
            _sortType = sortType;
        }

        public virtual int Compare(object x, object y)
        {
            // Descending orders swap the operands instead of negating the result. Both arguments
            // must be Experience instances, or the casts fail. An unrecognised sort type returns
            // 0, which treats every pair as equal.
            switch (_sortType)
            {
                case SortType.NameAsc:
                    return ((Experience)x).Name.CompareTo(((Experience)y).Name);
                case SortType.NameDes:
                    return ((Experience)y).Name.CompareTo(((Experience)x).Name);
                case SortType.DateAsc:
                    return ((Experience)x).ModifiedDate.CompareTo(((Experience)y).ModifiedDate);
                case SortType.DateDes:
                    return ((Experience)y).ModifiedDate.CompareTo(((Experience)x).ModifiedDate);
                case SortType.SizeAsc:
                    return ((Experience)x).FileSize.CompareTo(((Experience)y).FileSize);
                case SortType.SizeDes:
                    return ((Experience)y).FileSize.CompareTo(((Experience)x).FileSize);
                default:
                    return 0;
            }
        }
    }
}
