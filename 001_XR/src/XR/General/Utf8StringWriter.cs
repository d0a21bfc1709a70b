/*
 * StringWriter that reports UTF-8 as its Encoding, so XmlWriter declares UTF-8.
 */
using System.IO;
using System.Text;

namespace XR.General
{
	public sealed class Utf8StringWriter : StringWriter
	{
		public override Encoding Encoding
		{
			get { return Encoding.UTF8; }
		}
	}
}
