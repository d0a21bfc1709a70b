namespace XR.Utility
{
    /// <summary>
    /// A collection of utility extensions for a string array. Mainly utilised for parsing key value pairs of strings.
    /// </summary>
    public static class StringArrayExtensions
    {
        public static string ValueForKey(this string[] keyValueArray, string key)
        {
            foreach (string keyValue in keyValueArray)
            {
                // Splits at the first '=' only, so "url=a=b" gives "a=b". Keys are trimmed and
                // matched case-insensitively, entries without '=' are skipped, and the first match
                // wins.
                string[] keyValuePair = keyValue.Split(new[] { '=' }, 2);
                if (keyValuePair.Length > 1 && keyValuePair[0].Trim().Equals(key, System.StringComparison.OrdinalIgnoreCase))
                {
                    return keyValuePair[1].Trim();
                }
            }
            // No match gives "".
            return string.Empty;
        }
    }
}
