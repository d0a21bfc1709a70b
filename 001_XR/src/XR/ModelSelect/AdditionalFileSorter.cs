/*
 * Orders ModelAdditionalFile items for non-generic sorting by name, modified date or file size,
 * using the SortType fixed at construction. Descending cases swap the operands rather than
 * negating the result, and any other SortType treats all items as equal.
 */
using System.Collections;

namespace XR.ModelSelect
{
    using External;

    public class AdditionalFileSorter : IComparer
    {
        private readonly SortType _sortType;

        public AdditionalFileSorter(SortType sortType)
        {
            _sortType = sortType;
        }

        /// <summary>
        /// Both arguments are cast to ModelAdditionalFile, so any other object type throws
        /// InvalidCastException. Example: with NameDes, items "b" and "a" compute
        /// "a".CompareTo("b"), which is negative, so "b" sorts first.
        /// </summary>
        public virtual int Compare(object x, object y)
        {
            switch (_sortType)
            {
                case SortType.NameAsc:
                    return ((ModelAdditionalFile)x).Name.CompareTo(((ModelAdditionalFile)y).Name);
                case SortType.NameDes:
                    return ((ModelAdditionalFile)y).Name.CompareTo(((ModelAdditionalFile)x).Name);
                case SortType.DateAsc:
                    return ((ModelAdditionalFile)x).ModifiedDate.CompareTo(((ModelAdditionalFile)y).ModifiedDate);
                case SortType.DateDes:
                    return ((ModelAdditionalFile)y).ModifiedDate.CompareTo(((ModelAdditionalFile)x).ModifiedDate);
                case SortType.SizeAsc:
                    return ((ModelAdditionalFile)x).FileSize.CompareTo(((ModelAdditionalFile)y).FileSize);
                case SortType.SizeDes:
                    return ((ModelAdditionalFile)y).FileSize.CompareTo(((ModelAdditionalFile)x).FileSize);
                default:
                    return 0;
            }
        }
    }
}
