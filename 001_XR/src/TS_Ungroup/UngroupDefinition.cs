/*
 * XML shapes for the ungroup definition. An AlternateGeometry root holds Object elements, each
 * with lower-case name and file attributes. The name is matched against a scene transform, and the
 * file against an archive entry.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace TS_Ungroup
{
	[XmlRoot("AlternateGeometry")]
	[Serializable]
	public class UngroupDefinition
	{
		[XmlElement("Object")] public List<UngroupObject> UngroupObjects;
	}

	[Serializable]
	public class UngroupObject
	{
		[XmlAttribute("name")] public string Name;
		[XmlAttribute("file")] public string File;
	}
}
