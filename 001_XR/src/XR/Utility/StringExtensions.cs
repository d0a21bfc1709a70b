using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// A collection of utility methods to the base C# string object. Manily used for parsing numerical data
    /// such as floats, ints, vectors, quaternions, matrixes, etc.
    /// </summary>
    public static class StringExtensions
    {
        #region private data

        /// <summary>
        /// Matches the first run of digits only; a leading minus sign is not part of the match.
        /// </summary>
        private static readonly Regex _digitsRegex = new Regex(@"\d+");

        // Used as for safe parsing functions to avoid repeated allocations of temporary data
        private static float _resultF;

        /// <summary>
        /// These fields are reused by every call, but each array method allocates a new array
        /// before returning it, so callers may keep the result.
        /// </summary>
        private static int _resultI;
        private static string[] _values;
        private static int[] _ints;
        private static float[] _floats;

        #endregion private data

        /// <summary>
        /// Takes the name portion of an email address: <user@example.com> returns "user".
        /// </summary>
        /// <param name="email">The base email address.</param>
        /// <returns>The "user" portion of the email address.</returns>
        public static string EmailName(this string email)
        {
            // With no '@' the whole input comes back; otherwise everything before the first '@'.
            int atLocation = email.IndexOf('@');
            if (atLocation == -1)
            {
                return email;
            }
            return email.Substring(0, atLocation);
        }

        /// <summary>
        /// Takes the domain name portion of an email address: <user@example.com> returns "example.com".
        /// </summary>
        /// <param name="email">The base email address.</param>
        /// <returns>The "domain" portion of the email address.</returns>
        public static string EmailLocation(this string email)
        {
            // Everything after the first '@', so "a@b@c" gives "b@c".
            int atLocation = email.IndexOf('@');
            if (atLocation == -1)
            {
                return string.Empty;
            }
            return email.Substring(atLocation + 1, email.Length - (atLocation + 1));
        }

        public static bool IsValidFileName(this string fileName)
        {
            // An empty name fails, and both the file-name and the path character sets are
            // rejected.
            return (fileName.Length > 0
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1
                && fileName.IndexOfAny(Path.GetInvalidPathChars()) == -1);
        }

        public static bool IsValidFilePathName(this string filePathName)
        {
            // A bare name such as "file.txt" has an empty directory part, so it fails.
            string pathName = Path.GetDirectoryName(filePathName);
            string fileName = Path.GetFileName(filePathName);

            return (pathName.Length > 0
                && pathName.IndexOfAny(Path.GetInvalidPathChars()) == -1
                && fileName.Length > 0
                && fileName.IndexOfAny(Path.GetInvalidFileNameChars()) == -1);
        }

        /// <summary>
        /// Returns the float value of a string restricted to an explicit 0-1 range, used for a very narrow number of
        /// cases for math.
        /// </summary>
        /// <param name="data">The input float value.</param>
        /// <returns>0 if the value was not between 0 and 1, else the float value.</returns>
        public static float ToFloat01(this string data)
        {
            // Only a sign, a decimal point and an exponent are allowed, in the invariant culture.
            // "0.5" parses, but "0,5" and " 0.5" do not. An out-of-range value such as 1.5 gives
            // 0, not 1.
            if (float.TryParse(data, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out _resultF) && (_resultF >= 0.0f) && (_resultF <= 1.0f))
            {
                return _resultF;
            }
            return 0.0f;
        }

        /// <summary>
        /// Converts a string into a float value.
        /// </summary>
        /// <param name="data">The base string (must be a number).</param>
        /// <returns>The float representation of the string.</returns>
        public static float ToFloat(this string data)
        {
            // An unparseable string also gives 0, so "abc" and "0" cannot be told apart.
            if (float.TryParse(data, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out _resultF))
            {
                return _resultF;
            }
            return 0.0f;
        }

        /// <summary>
        /// Converts a string into an int value.
        /// </summary>
        /// <param name="data">The base string (must be a number).</param>
        /// <returns>The int representation of the string.</returns>
        public static int ToInt(this string data)
        {
            // This uses the current culture with integer style, which allows surrounding
            // whitespace, so " 2" parses.
            if (int.TryParse(data, out _resultI))
            {
                return _resultI;
            }
            return 0;
        }

        /// <summary>
        /// Converts a string into an array of int values.
        /// </summary>
        /// <param name="data">The base string (must be a comma seperated group of number).</param>
        /// <returns>An array of the int representations of the string (e.g. "0,1,2" becomes an array of 0,1,2).</returns>
        public static int[] ToInts(this string data)
        {
            // Splits on commas only and keeps empty entries as 0: "1,,3" gives [1,0,3], and ""
            // gives [0].
            _values = data.Split(',');
            _ints = new int[_values.Length];
            for (int i = 0; i < _values.Length; i++)
            {
                _ints[i] = _values[i].ToInt();
            }
            return _ints;
        }

        /// <summary>
        /// Converts a string into an array of float values.
        /// </summary>
        /// <param name="data">The base string (must be a comma or space seperated group of number).</param>
        /// <returns>An array of the float representations of the string (e.g. "0.0, 1.0, 2.0" becomes an array of 0.0,1.0,2.0).</returns>
        public static float[] ToFloats(this string data)
        {
            // Commas and spaces both separate, and empty entries are dropped: "1, 2 3" gives
            // [1,2,3], and "" gives an empty array. Tabs do not separate.
            _values = data.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            _floats = new float[_values.Length];
            for (int i = 0; i < _values.Length; i++)
            {
                _floats[i] = _values[i].ToFloat();
            }
            return _floats;
        }

        /// <summary>
        /// Converts a string into a Vector3 value.
        /// </summary>
        /// <param name="data">The base string (must be a comma or space seperated set of 3 floats, starts and ends with brackets).</param>
        /// <returns>The Vector3 representation of the string (e.g. "(0.0, 1.0, 2.0)" becomes a Vector3 of (0.0,1.0,2.0)).</returns>
        public static Vector3 ToVector3(this string data)
        {
            if (!string.IsNullOrEmpty(data))
            {
                data = data.TrimStart('(').TrimEnd(')');
                float[] values = data.ToFloats();
                // Any count other than three, e.g. "(1,2)", gives Vector3.zero.
                if (values.Length == 3)
                {
                    return new Vector3(values[0], values[1], values[2]);
                }
            }
            return Vector3.zero;
        }

        public static Vector3 ToLHVector3(this string data)
        {
            _values = data.Split(',');
            if (_values.Length == 3)
            {
                // z is negated to flip handedness, so "1,2,3" gives (1,2,-3). Unlike ToVector3,
                // only commas separate, and brackets are not stripped.
                return new Vector3(_values[0].ToFloat(), _values[1].ToFloat(), -_values[2].ToFloat());
            }
            return Vector3.zero;
        }

        public static Vector3 ToEuler(this string matrix)
        {
            if (!string.IsNullOrEmpty(matrix))
            {
                _values = matrix.Split(',');
                if (_values.Length == 9)
                {
                    // The nine values are read row by row: values 0, 3 and 6 form column 0.
                    Vector4 col0 = new Vector4(_values[0].ToFloat(), _values[3].ToFloat(), _values[6].ToFloat(), 0);
                    Vector4 col1 = new Vector4(_values[1].ToFloat(), _values[4].ToFloat(), _values[7].ToFloat(), 0);
                    Vector4 col2 = new Vector4(_values[2].ToFloat(), _values[5].ToFloat(), _values[8].ToFloat(), 0);
                    Vector4 col3 = new Vector4(0, 0, 0, 1);
                    Matrix4x4 m = new Matrix4x4(col0, col1, col2, col3);
                    return m.rotation.eulerAngles;
                }
            }
            return Vector3.zero;
        }

        /// <summary>
        /// Converts a string into a Matrix4x4 value.
        /// </summary>
        /// <param name="data">The base string (must be a comma or space seperated set of 12 floats).</param>
        /// <returns>The Matrix4x4 representation of the string (e.g. "0.0, 1.0, 2.0, ..." becomes a Matrix4x4 of (0.0,1.0,2.0,...)).</returns>
        public static Matrix4x4 ToMatrix(this string matrix, bool isTransposed = false)
        {
            if (!string.IsNullOrEmpty(matrix))
            {
                float[] values = matrix.ToFloats();
                if (values.Length == 12)
                {
                    Vector4 col0, col1, col2;
                    // Transposed input lists the 3x3 block column by column; otherwise it is row
                    // by row. Values 9 to 11 always fill the bottom row, and the last column is
                    // always (0,0,0,1).
                    if (isTransposed)
                    {
                        col0 = new Vector4(values[0], values[1], values[2], values[9]);
                        col1 = new Vector4(values[3], values[4], values[5], values[10]);
                        col2 = new Vector4(values[6], values[7], values[8], values[11]);
                    }
                    else
                    {
                        col0 = new Vector4(values[0], values[3], values[6], values[9]);
                        col1 = new Vector4(values[1], values[4], values[7], values[10]);
                        col2 = new Vector4(values[2], values[5], values[8], values[11]);
                    }

                    Vector4 col3 = new Vector4(0, 0, 0, 1);
                    Matrix4x4 m = new Matrix4x4(col0, col1, col2, col3);
                    return m;
                }
            }
            // Any count other than 12 gives identity.
            return Matrix4x4.identity;
        }

        public static float[] To4x4Matrix(this string data)
        {
            _values = data.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Always 16 floats: extra values are ignored and missing ones are 0, so "1 2" gives
            // [1,2,0,…,0].
            _floats = new float[16];
            int i = 0;
            for (; i < _values.Length && i < 16; i++)
            {
                _floats[i] = _values[i].ToFloat();
            }
            while (i < 16)
            {
                _floats[i++] = 0.0f;
            }
            return _floats;
        }

        /// <summary>
        /// Converts a string into a Color value.
        /// </summary>
        /// <param name="data">The base string (must be a comma seperated group of 3 or 4 floats).</param>
        /// <returns>The Color representation of the string.</returns>
        public static Color ToColor(this string colourString)
        {
            if (!string.IsNullOrEmpty(colourString))
            {
                float[] values = colourString.ToFloats();
                // Three values give alpha 1, values after the fourth are ignored, and fewer than
                // three give white. "1,0,0" is opaque red.
                if (values.Length >= 3)
                {
                    return new Color(values[0], values[1], values[2], values.Length > 3 ? values[3] : 1.0f);
                }
            }
            return Color.white;
        }

        /// <summary>
        /// Converts a string into a Quaternion value.
        /// </summary>
        /// <param name="data">The base string (must be a comma or space seperated group of 4 floats).</param>
        /// <returns>The Quaternion representation of the string (e.g. "0.0, 1.0, 2.0, 3.0" becomes a Quaternion of 0.0,1.0,2.0,3.0).</returns>
        public static Quaternion ToQuaternion(this string qString)
        {
            if (!string.IsNullOrEmpty(qString))
            {
                float[] values = qString.ToFloats();
                if (values.Length == 4)
                {
                    // Taken as x, y, z, w, without normalising.
                    return new Quaternion(values[0], values[1], values[2], values[3]);
                }
            }
            return Quaternion.identity;
        }

        public static Quaternion MatrixToQuaternion(this string csvMatrix)
        {
            float[] values = csvMatrix.To4x4Matrix();
            float[,] m = new float[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    // Reads the upper-left 3x3 of a row-major 4x4 at index i*4+j, so m[1,2] is
                    // values[6].
                    m[i, j] = values[(i * 4) + j];
                }
            }

            Quaternion q = new Quaternion()
            {
                w = (Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] + m[1, 1] + m[2, 2])) / 2),
                x = (Mathf.Sqrt(Mathf.Max(0, 1 + m[0, 0] - m[1, 1] - m[2, 2])) / 2),
                y = (Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] + m[1, 1] - m[2, 2])) / 2),
                z = (Mathf.Sqrt(Mathf.Max(0, 1 - m[0, 0] - m[1, 1] + m[2, 2])) / 2),
            };

            q.x *= Mathf.Sign(q.x * (m[2, 1] - m[1, 2]));
            q.y *= Mathf.Sign(q.y * (m[0, 2] - m[2, 0]));
            q.z *= Mathf.Sign(q.z * (m[1, 0] - m[0, 1]));
            Vector3 vec1 = new Vector3(m[1, 0], m[1, 1], -m[1, 2]);
            // Forward is built from the third row and up from the second. LookRotation adjusts up
            // when it is not perpendicular to forward.
            return Quaternion.LookRotation(new Vector3(-m[2, 0], -m[2, 1], m[2, 2]), vec1);
        }

        public static string RemoveWhitespace(this string str)
        {
            // A null separator splits on every char.IsWhiteSpace character. The zero-width space
            // is not whitespace in .NET, so it is removed separately.
            return string.Join("", str.Split((string[])null, StringSplitOptions.RemoveEmptyEntries)).Replace("\u200B", "");
        }

        public static string RemoveNewLine(this string original)
        {
            // Only "\r\n" pairs are removed; a lone "\n" or "\r" stays.
            return original.Replace("\r\n", string.Empty);
        }

        public static string FirstCharToUpper(this string input)
        {
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            // Only the first character changes, using the current culture: "hello world" gives
            // "Hello world".
            return input[0].ToString().ToUpper() + input.Substring(1, input.Length - 1);
        }

        public static string ReplaceFirst(this string text, string search, string replace)
        {
            // Uses the current culture's comparison and replaces only the first match: ("a-b-c",
            // "-", "+") gives "a+b-c". An empty search matches at 0 and inserts at the start.
            int pos = text.IndexOf(search);
            if (pos < 0)
            {
                return text;
            }
            return text.Substring(0, pos) + replace + text.Substring(pos + search.Length, text.Length - (pos + search.Length));
        }

        /// <summary>
        /// Extremely simple and rudimentray encrpytion & decryption mechanism for a string to make
        /// it illegible to network users.
        /// </summary>
        public static string Encrypt(this string plainText)
        {
            if (!string.IsNullOrEmpty(plainText))
            {
                byte[] asciiCodes = new byte[plainText.Length];
                for (int i = 0; i < plainText.Length; i++)
                {
                    asciiCodes[i] = (byte)(plainText[i] ^ 85);
                }
                return Encoding.UTF8.GetString(asciiCodes);
            }

            return plainText;
        }

        public static string Decrypt(this string encryptedText)
        {
            if (!string.IsNullOrEmpty(encryptedText))
            {
                byte[] asciiCodes = new byte[encryptedText.Length];
                for (int i = 0; i < encryptedText.Length; i++)
                {
                    asciiCodes[i] = (byte)(encryptedText[i] ^ 85);
                }
                return Encoding.UTF8.GetString(asciiCodes);
            }

            return encryptedText;
        }

        /// <summary>
        /// Splits a long string into chunks that are at most as big as <see cref="maxChunkSize"/>.
        /// </summary>
        /// <remarks>
        /// This is used to send very long string of text over an RPC call.
        /// </remarks>
        /// <param name="str">String to split up.</param>
        /// <param name="maxChunkSize">Maximum allowed size of a string to return.</param>
        /// <returns>A list of chunks where each chunk is a string with maximum size <see cref="maxChunkSize"/>.</returns>
        public static List<string> ChunksUpTo(this string str, int maxChunkSize)
        {
            List<string> toReturn = new List<string>();
            // maxChunkSize must be greater than zero. Ten characters with size 4 give chunks of 4,
            // 4 and 2, and an empty string gives an empty list.
            for (int i = 0; i < str.Length; i += maxChunkSize)
            {
                toReturn.Add(str.Substring(i, Math.Min(maxChunkSize, str.Length - i)));
            }

            return toReturn;
        }

        public static int ExtractFirstInt(this string text)
        {
            Match match = _digitsRegex.Match(text);
            if (!match.Success)
            {
                return 0;
            }

            // A digit run beyond int range makes int.Parse throw. "abc12def34" gives 12, and "-5"
            // gives 5.
            return int.Parse(match.Value);
        }
    }
}
