/*
 * Equality comparer that treats two CAD files as equal when their Ids match, so set and dictionary
 * lookups ignore object identity.
 */
using XR.External;
using System.Collections.Generic;

namespace XR.ModelSelect
{
    public class CADFileGuidComparer : IEqualityComparer<CADFile>
    {
        public bool Equals(CADFile x, CADFile y)
        {
            // When both files are non-null, Ids decide. Otherwise only null equals null.
            return x != null && y != null ? x.Id.Equals(y.Id) : (object)x == (object)y;
        }

        public int GetHashCode(CADFile file)
        {
            // Equal Ids give equal strings, so the hashes agree with Equals.
            return file != null ? file.Id.ToString().GetHashCode() : 0;
        }
    }
}
