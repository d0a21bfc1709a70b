using System;
using System.Globalization;
using UnityEngine;
using XR.Utility;

namespace Tallafen.Guides
{
    public static class GuidesHelpers
    {
        #region " string conversions and vice versa"

        /// <summary>
        /// Convert a Vector3 into a string with white space between values 
        /// </summary>
        /// <param name="v">Vector input to convert into a String</param>
        public static string GetString(Vector3 v)
        {
            // Each component uses the invariant float format, so the decimal separator is always a
            // period and never clashes with the commas the parsers below treat as separators.
            return string.Format("{0} {1} {2}", v.x.ToString(CultureInfo.InvariantCulture), v.y.ToString(CultureInfo.InvariantCulture), v.z.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Convert a Quaternion into a string with white sapce between values 
        /// </summary>
        /// <param name="q">Quaternion input to convert into a String</param>
        public static string GetString(Quaternion q)
        {
            return string.Format("{0} {1} {2} {3}", q.x.ToString(CultureInfo.InvariantCulture), q.y.ToString(CultureInfo.InvariantCulture), q.z.ToString(CultureInfo.InvariantCulture), q.w.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Convert a string into a Vector3, expects 3 float-values separated with spaces or commas. This is the format that Unity usually uses when displaying Vector3 values
        /// </summary>
        /// <param name="sVector">String to convert into a Vector3</param>
        public static Vector3 GetV3(string sVector)
        {
            // Null and empty both fall back to Vector3.zero, which callers cannot tell apart from
            // a stored origin.
            if(string.IsNullOrEmpty(sVector) || sVector == "")
            {
                return Vector3.zero;
            }

            // Strips the brackets Unity adds when printing a Vector3, so "(1, 2, 3)" and "1 2 3"
            // parse the same way.
            if (sVector.StartsWith("(") && sVector.EndsWith(")"))
            {
                sVector = sVector.TrimStart('(');
                sVector = sVector.TrimEnd(')');
            }
            // split the items
            return sVector.ToVector3();
        }

        /// <summary>
        /// Convert a string to a Quaternion, expects 4 float-values separated with spaces or commas
        /// </summary>
        /// <param name="q">String to convert into a quaternion</param>
        public static Quaternion GetQuaternion(string q)
        {
            // Null or empty input gives the identity rotation rather than a zero quaternion.
            if (string.IsNullOrEmpty(q) || q == "")
            {
                return Quaternion.identity;
            }

            // Brackets are only removed when both ends are present; a lone bracket is passed on
            // unchanged.
            if (q.StartsWith("(") && q.EndsWith(")"))
            {
                q = q.TrimStart('(');
                q = q.TrimEnd(')');
            }
            return q.ToQuaternion();
        }

        /// <summary>
        /// Attempt to convert a string to a bool, will return false and log a warning if this fails 
        /// </summary>
        /// <param name="boolString">string to convert to a bool value</param>
        public static bool GetBool(string boolString)
        {
            // bool.TryParse accepts only "true" or "false" in any case; "1" or "yes" log a warning
            // and give false.
            if (bool.TryParse(boolString, out bool result))
            {
                return result;
            }
            Debug.LogWarningFormat("Error parsing bool. Boolstring was: '{0}'. Returning false.", boolString);
            return false;
        }

        /// <summary>
        /// Attempt to convert a string to an int, will return 0 and log a warning if this fails
        /// </summary>
        /// <param name="intString">String to convert into an int</param>
        public static int GetInt(string intString)
        {
            // A failed parse and a real "0" both return 0; only the warning tells them apart.
            if(Int32.TryParse(intString, out int result))
            {
                return result;
            }
            Debug.LogWarningFormat("Error parsing int. Intstring was: '{0}'. Returning 0.", intString);
            return 0;
        }

        /// <summary>
        /// Attempt to convert a string to a float, will return 0 and log a warning if this fails 
        /// </summary>
        /// <param name="floatString">string to convert to a float</param>
        public static float GetFloat(string floatString)
        {
            // The invariant format reads the period as the decimal separator, as the values are
            // written.
            if(float.TryParse(floatString, NumberStyles.Float, CultureInfo.InvariantCulture, out float result))
            {
                return result;
            }
            Debug.LogWarningFormat("Error parsing float. Floatstring was: '{0}'. Returning 0.", floatString);
            return 0;
        }

        #endregion
    }
}
