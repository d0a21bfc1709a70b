/*
 * Plain record of one session comment with its author, related model and experience, and pose data
 * kept as strings.
 */
using System;
using System.Xml.Serialization;

namespace XR.External
{
    public class SessionComment
    {
        public Guid Id;
        public string Author;
        public string AuthorEmail;
        public string SessionName;
        public Guid ModelId;
        public string Type;
        public string Text;
        /// <summary>
        /// Uses the xs:dateTime format when read from or written to XML.
        /// </summary>
        [XmlElement(DataType = "dateTime")]
        public DateTime CreatedDate;
        public long FileSize;
        public string UserPosition;
        public string UserRotation;
        public string ModelPosition;
        public string DisplayOffset;
        public string ComponentInstanceId;
        public string ExperienceName;
        public string ExperienceData;
        public string PlacementType;
    }
}
