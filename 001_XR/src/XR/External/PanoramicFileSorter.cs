/*
 * Orders PanoramicFile objects for non-generic sorts by name, modified date or size. Each
 * descending case swaps the operands, and an unknown sort type makes every pair compare equal.
 */
using System.Collections;

namespace XR.External
{
	public class PanoramicFileSorter : IComparer
	{
		SortType _sortType;

		public PanoramicFileSorter(SortType sortType)
		{
			_sortType = sortType;
		}

		public virtual int Compare(object x, object y)
		{
			switch (_sortType)
			{
			// Both arguments are cast to PanoramicFile, so any other object throws
			// InvalidCastException.
			case SortType.NameAsc: return ((PanoramicFile)x).Name.CompareTo(((PanoramicFile)y).Name);
			case SortType.NameDes: return ((PanoramicFile)y).Name.CompareTo(((PanoramicFile)x).Name);
			case SortType.DateAsc: return ((PanoramicFile)x).ModifiedDate.CompareTo(((PanoramicFile)y).ModifiedDate);
			case SortType.DateDes: return ((PanoramicFile)y).ModifiedDate.CompareTo(((PanoramicFile)x).ModifiedDate);
			case SortType.SizeAsc: return ((PanoramicFile)x).FileSize.CompareTo(((PanoramicFile)y).FileSize);
			case SortType.SizeDes: return ((PanoramicFile)y).FileSize.CompareTo(((PanoramicFile)x).FileSize);
			default:               return 0;
			}
		}
	}
}
