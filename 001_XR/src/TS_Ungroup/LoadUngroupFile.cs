/*
 * Reads the ungroup definition from an experience archive. The ungroup.xml stream that
 * ZipUtilities returns is deserialized into UngroupDefinition. A false result leaves
 * UngroupDefinition null and error set to the exception message.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using XR.External;
using XR.General;

namespace TS_Ungroup
{
	public class LoadUngroupFile : IExperienceFileLoader
	{
		public UngroupDefinition UngroupDefinition { get; private set; }

		public bool LoadFromZip(string zipFile, out string error)
		{
			error = string.Empty;
			UngroupDefinition = new UngroupDefinition();

			try
			{
				XmlSerializer ser = new XmlSerializer(typeof(UngroupDefinition));

				using (var ungroupDataStream = ZipUtilities.GetZipFile(zipFile, new[] { "ungroup.xml" }))
				using (var ungroupReader = XmlReader.Create(ungroupDataStream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
				{
					UngroupDefinition = (UngroupDefinition)ser.Deserialize(ungroupReader);
				}
			}
			catch (Exception e)
			{
				error = "Failed to process the Layout Ungroup data:\n" + e.Message;
				UngroupDefinition = null;
			}

			return UngroupDefinition is not null;
		}

		public bool LoadFromZips(List<string> zipFiles, out string error)
		{
			error = "";
			return false;
		}
	}
}
