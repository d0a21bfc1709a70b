/*
 * Orders Guide objects by name, modified date or file size, either ascending or descending, using
 * the SortType fixed at construction. It implements the non-generic IComparer, so it can be passed
 * to sorts that take object comparers.
 */
using System.Collections;
using XR.External;

public class GuideSorter : IComparer
{
    XR.External.SortType _sortType;

    public GuideSorter(SortType sortType)
    {
        _sortType = sortType;
    }

    /// <summary>
    /// Descending cases swap the operands instead of negating the result. Both arguments are cast
    /// to Guide, so any other type throws InvalidCastException. A SortType without a case returns
    /// 0, so every item compares as equal.
    /// </summary>
    public virtual int Compare(object x, object y)
    {
        switch (_sortType)
        {
            case SortType.NameAsc:
                {
                    return ((Guide)x).Name.CompareTo(((Guide)y).Name);
                }
            case SortType.NameDes:
                {
                    return ((Guide)y).Name.CompareTo(((Guide)x).Name);

                }
            case SortType.DateAsc:
                {
                    return ((Guide)x).ModifiedDate.CompareTo(((Guide)y).ModifiedDate);

                }
            case SortType.DateDes:
                {
                    return ((Guide)y).ModifiedDate.CompareTo(((Guide)x).ModifiedDate);

                }
            case SortType.SizeAsc:
                {
                    return ((Guide)x).FileSize.CompareTo(((Guide)y).FileSize);
                }
            case SortType.SizeDes:
                {
                    return ((Guide)y).FileSize.CompareTo(((Guide)x).FileSize);
                }
        }

        return 0;
    }
}
