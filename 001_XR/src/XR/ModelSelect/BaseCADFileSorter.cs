/*
 * Orders CADFile objects for non-generic sorting APIs that take an IComparer, by name, modified
 * date or file size in the direction chosen at construction. Descending orders swap the operands
 * instead of negating the result.
 */
using System.Collections;
using XR.External;

namespace XR.ModelSelect
{
    /// <summary>
    /// Create a sorter so that we can sort the file we read from the meta data
    /// </summary>
    public class BaseCADFileSorter : IComparer
    {
        private readonly SortType _sortType;

        public BaseCADFileSorter(SortType sortType)
        {
            _sortType = sortType;
        }

        public virtual int Compare(object x, object y)
        {
            // A null on either side compares as equal; non-null arguments must be CADFile, since
            // every case casts both.
            if (x == null || y == null) return 0;

            switch (_sortType)
            {
                case SortType.NameAsc:
                    return ((CADFile)x).Name.CompareTo(((CADFile)y).Name);

                case SortType.NameDes:
                    return ((CADFile)y).Name.CompareTo(((CADFile)x).Name);

                case SortType.DateAsc:
                    return ((CADFile)x).ModifiedDate.CompareTo(((CADFile)y).ModifiedDate);

                case SortType.DateDes:
                    return ((CADFile)y).ModifiedDate.CompareTo(((CADFile)x).ModifiedDate);

                case SortType.SizeAsc:
                    return ((CADFile)x).FileSize.CompareTo(((CADFile)y).FileSize);

                case SortType.SizeDes:
                    return ((CADFile)y).FileSize.CompareTo(((CADFile)x).FileSize);

                // Unknown sort types treat all items as equal, so the order is left to the sort
                // algorithm.
                default:
                    return 0;
            }
        }
    }
}
