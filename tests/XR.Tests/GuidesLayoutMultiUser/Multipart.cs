/*
 * Splits a multipart/form-data request body into its parts, keyed by each part's name field, so
 * tests can check uploaded fields and files. Read takes the boundary from the Content-Type header
 * and walks the body's bytes from one delimiter to the next. Between two delimiters, it reads the
 * part's header text up to the first blank line and copies the bytes after it as the part's data.
 * Value pulls the quoted name and filename from that header text, and IndexOf does the byte
 * search.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>The parts of a multipart/form-data request body, by field name.</summary>
    public static class Multipart
    {
        public sealed class Part
        {
            public string Name;
            public string FileName;
            public byte[] Data;
            public string Text => Encoding.UTF8.GetString(Data);
        }

        public static Dictionary<string, Part> Read(FakeWebService.Request request)
        {
            var contentType = request.Headers["Content-Type"] ?? "";
            var boundary = contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9).Trim('"');
            var delimiter = Encoding.ASCII.GetBytes("--" + boundary);
            var body = request.BodyBytes;
            var parts = new Dictionary<string, Part>();
            int start = IndexOf(body, delimiter, 0);
            while (start >= 0)
            {
                // The 2 skips the CRLF after the delimiter; with boundary "XYZ" the delimiter
                // "--XYZ" is 5 bytes, so headers start 7 bytes past it.
                int headerStart = start + delimiter.Length + 2;
                int next = IndexOf(body, delimiter, headerStart);
                // The closing delimiter has no delimiter after it, so the loop stops there and
                // makes no part from it.
                if (next < 0) break;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
                var headers = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
                int dataStart = headerEnd + 4;
                // The 2 drops the CRLF that comes before the next delimiter and is not part of the
                // data.
                var data = new byte[next - 2 - dataStart];
                Array.Copy(body, dataStart, data, 0, data.Length);
                var part = new Part { Name = Value(headers, "name"), FileName = Value(headers, "filename"), Data = data };
                // If two parts share a name, the later one replaces the earlier.
                parts[part.Name] = part;
                start = next;
            }
            return parts;
        }

        static string Value(string headers, string key)
        {
            foreach (var piece in headers.Split(';', '\r', '\n'))
            {
                var p = piece.Trim();
                if (p.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase)) return p.Substring(key.Length + 1).Trim('"');
            }
            return null;
        }

        /// <summary>
        /// A plain byte-by-byte search that returns the first match at or after from, or -1 when
        /// there is none.
        /// </summary>
        static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j]) j++;
                if (j == pattern.Length) return i;
            }
            return -1;
        }
    }
}
