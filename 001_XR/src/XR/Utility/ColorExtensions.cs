/*
 * Turns colours into comma-separated channel text and derives new colours by replacing alpha or
 * scaling all channels.
 */
using System.Globalization;
using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// Colour based extension utitlies.
    /// </summary>
    public static class ColorExtensions
    {
        public static string ToRGBString(this Color colour)
        {
            // The en-US culture keeps '.' as the decimal mark, so commas only separate channels,
            // for example "0.5,1,0".
            return string.Format(CultureInfo.CreateSpecificCulture("en-US"), "{0},{1},{2}", colour.r, colour.g, colour.b);
        }

        public static string ToRGBAString(this Color colour)
        {
            return string.Format(CultureInfo.CreateSpecificCulture("en-US"), "{0},{1},{2},{3}", colour.r, colour.g, colour.b, colour.a);
        }

        public static Color ModifyAlpha(this Color originalColour, float newAlpha)
        {
            return new Color(originalColour.r, originalColour.g, originalColour.b, newAlpha);
        }
        
        public static Color Lighter(this Color colour)
        {
            // Scales all four channels, alpha included, with no clamping here; for example, 0.8
            // becomes 1.4.
            return colour * 1.75f;
        }
    }
}
