using System;

namespace XR.Utility
{
    /// <summary>
    /// A basic utility library of extensions to the C# DateTime struct, used to write text in the form of
    /// 'November 10th 2020, 6:35 PM'
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Create a date string based on the 'rules' of English dates, e.g. add 'th' to 13 or '1st' to 1.
        /// </summary>
        public static string ToDateText(this DateTime dt)
        {
            string extension;
            // 11, 12 and 13 take "th" even though they end in 1, 2 and 3, while 21, 22, 23 and 31
            // take "st", "nd" and "rd". Days stop at 31, so no other exceptions arise.
            if (dt.Day != 11 && dt.Day % 10 == 1)
            {
                extension = "st";
            }
            else if (dt.Day != 12 && dt.Day % 10 == 2)
            {
                extension = "nd";
            }
            else if (dt.Day != 13 && dt.Day % 10 == 3)
            {
                extension = "rd";
            }
            else
            {
                extension = "th";
            }

            // The month name comes from the current culture, but the suffix is always English.
            return $"{dt:MMMM} {dt.Day}{extension} {dt:yyyy}";
        }

        /// <summary>
        /// Combine a date based on the 'rules' of English dates, and the short time
        /// </summary>
        public static string ToDateTimeText(this DateTime dt)
        {
            // The time part also follows the current culture's short time pattern.
            return $"{ToDateText(dt)}, {dt.ToShortTimeString()}";
        }
    }
}
