/*
 * Formats a byte count as whole bytes, KB, MB, GB or TB using 1024 steps, rounded by N0; zero
 * gives an empty string.
 */
namespace XR.Utility
{
    public static class LongExtensions
    {
        public static string ToSizeString(this long bytes)
        {
            if (bytes == 0L)
            {
                return string.Empty;
            }
            if (bytes < 1024)
            {
                return $"{bytes:N0} bytes";
            }

            // Dividing a long by 1024 keeps whole units before the conversion to float; for
            // example, 1,536,000 gives 1500 KB, then about 1.46 MB, shown as "1 MB".
            float kb = bytes / 1024;
            if (kb < 1024)
            {
                return $"{kb:N0} KB";
            }

            float mb = kb / 1024;
            if (mb < 1024)
            {
                return $"{mb:N0} MB";
            }

            float gb = mb / 1024;
            if (gb < 1024)
            {
                return $"{gb:N0} GB";
            }

            return $"{gb / 1024:N0} TB";
        }
    }
}
