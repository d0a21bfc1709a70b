/*
 * Reads a shrinkwrap definition from an experience archive. The shrinkwrap.xml stream that
 * ZipUtilities returns is deserialized into ShrinkwrapDefinition. A true result means the caller
 * can read that property.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace TS_Shrinkwrap
{
	public class LoadShrinkwrapFile : IExperienceFileLoader
	{
		public ShrinkwrapDefinition ShrinkwrapDefinition { get; private set; }

		public bool LoadFromZip(string zipFile, out string error)
		{
			error = string.Empty;
			// The placeholder only matters until deserialization replaces it. On any exception it
			// becomes null, and null is what makes the method return false.
			ShrinkwrapDefinition = new ShrinkwrapDefinition();

			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(ShrinkwrapDefinition));

				using (var shrinkwrapDataStream = ZipUtilities.GetZipFile(zipFile, new[] { "shrinkwrap.xml" }))
				using (var shrinkwrapReader = XmlReader.Create(shrinkwrapDataStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
				{
					ShrinkwrapDefinition = (ShrinkwrapDefinition)ser.Deserialize(shrinkwrapReader);
				}
			}
			catch (Exception e)
			{
				// The exception message is appended after a newline so the error display shows the
				// cause under a fixed heading.
				error = "Failed to process the animation data:\n" + e.Message;
				ShrinkwrapDefinition = null;
			}

			return ShrinkwrapDefinition is not null;
		}

		public bool LoadFromZips(List<string> zipFiles, out string error)
		{
			error = "";
			return false;
		}
	}
}
