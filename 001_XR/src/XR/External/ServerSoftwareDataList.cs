/*
 * Describes software entries read from an "ArrayOfSoftware" XML list. Each entry lazily parses its
 * Version string into a VersionNumberData object.
 */
using System.Xml.Serialization;
using System.Collections.Generic;
using XR.VersionCompatibility;

namespace XR.External
{
    [XmlRoot("Software")]
    public class ServerSoftwareDataElement
    {
        public string Name;
        public string Description;
        public string BuildDate;
        public string Version;

        private VersionNumberData _versionNumberData;
        /// <summary>
        /// Built from Version on first access and cached, so a later change to Version is not
        /// reflected.
        /// </summary>
        public VersionNumberData VersionNumberData
        {
            get
            {
                if (_versionNumberData == null)
                {
                    _versionNumberData = new VersionNumberData(Version);
                }
                return _versionNumberData;
            }
        }
    }

    [XmlRoot("ArrayOfSoftware")]
    public class ServerSoftwareDataList
    {
        [XmlElement("Software")]
        public List<ServerSoftwareDataElement> List;
    }
}
