/*
 * Non-generic comparer for sorting project folders by name or by selectable count, in either
 * direction, as chosen once at construction.
 */
using XR.External;
using System.Collections;
using UnityEngine;

namespace XR.ModelSelect
{
    public class ProjectFolderSorter : IComparer
    {
        private readonly SortType _sortType;

        public ProjectFolderSorter(SortType sortType)
        {
            _sortType = sortType;
        }

        public virtual int Compare(object x, object y)
        {
            switch (_sortType)
            {
                case SortType.NameAsc:
                    // Descending cases swap the operands instead of negating the result.
                    return ((ProjectFolder)x).Name.CompareTo(((ProjectFolder)y).Name);
                case SortType.NameDes:
                    return ((ProjectFolder)y).Name.CompareTo(((ProjectFolder)x).Name);
                // Size sorts use SelectableCount rather than any byte size.
                case SortType.SizeAsc:
                    return ((ProjectFolder)x).SelectableCount.CompareTo(((ProjectFolder)y).SelectableCount);
                case SortType.SizeDes:
                    return ((ProjectFolder)y).SelectableCount.CompareTo(((ProjectFolder)x).SelectableCount);

                default:
                    // Any other sort type, including the date sorts, treats all folders as equal.
                    return 0;
            }
        }
    }
}
