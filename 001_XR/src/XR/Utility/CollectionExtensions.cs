using System.Collections.Generic;
using System.Text;

namespace XR.Utility
{
    /// <summary>
    /// A library of extension methods to enumerations such as IEnumerable and IList.
    /// </summary>
    public static class CollectionExtensions
    {
        /// <summary>
        /// Combine every string in an enumeration into a delimited string.
        /// </summary>
        public static string ToCSV(this IEnumerable<string> enumeration)
        {
            // Items are joined without quoting, so a value containing a comma splits into two on
            // the way back. An empty enumeration gives "".
            StringBuilder builder = new StringBuilder();

            bool firstItem = true;
            foreach (string str in enumeration)
            {
                if (firstItem)
                {
                    firstItem = false;
                }
                else
                {
                    builder.Append(",");
                }

                builder.Append(str);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Get the first item in the enumeration or return empty for an empty list
        /// </summary>
        public static string First(this IEnumerable<string> enumeration)
        {
            // Returns the first item even when it is null; only an empty enumeration gives
            // string.Empty.
            foreach (string str in enumeration)
            {
                return str;
            }
            return string.Empty;
        }

        /// <summary>
        /// Keeps a list ordered most recent last, with no duplicates. Null and empty values are
        /// ignored, and a limit of -1 means unbounded.
        /// </summary>
        public static void Append(this IList<string> list, string value, int limit = -1)
        {
            if (!string.IsNullOrEmpty(value))
            {
                if (!list.Contains(value))
                {
                    // Only one item is dropped, from the front. For example, limit 3 with [a,b,c]
                    // and adding d gives [b,c,d], but a list already over the limit stays over it.
                    if (limit > -1 && list.Count >= limit)
                    {
                        list.RemoveAt(0);
                    }

                    list.Add(value);
                }
                else
                {
                    // An existing value moves to the end instead of being added again, so the
                    // count does not change on this path.
                    if(list.IndexOf(value) < list.Count - 1) // isn't the last item
                    {
                        list.Remove(value);
                        list.Add(value);
                    }
                }
            }
        }
    }
}
