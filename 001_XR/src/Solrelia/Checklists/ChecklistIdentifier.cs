using System;
using System.Xml.Serialization;

namespace Solrelia.Checklists
{
    /// <summary>
    /// One checklist template offered by the project server
    /// (MultiUserSessions/Templates?DataType=Checklist). Its Id names the template's
    /// Checklist.exp and is the template a new instance is checked out from.
    /// </summary>
    public class ChecklistIdentifier
    {
        [XmlElement("Id")]
        public Guid Id;

        [XmlElement("Name")]
        public string Name;

        [XmlElement("Description")]
        public string Description;
    }

    /// <summary>
    /// The server's list of checklist templates.
    /// </summary>
    [XmlRoot("ArrayOfTemplate")]
    public class AvailableChecklists
    {
        [XmlElement("Template")]
        public ChecklistIdentifier[] ChecklistIdentifiers;
    }
}
