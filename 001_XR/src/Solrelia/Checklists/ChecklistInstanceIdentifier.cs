using System;
using System.Xml.Serialization;

namespace Solrelia.Checklists
{
    /// <summary>
    /// One saved checklist instance of a session, as listed by the project server
    /// (MultiUserSessions/TemplateInstances?DataType=Checklist). TemplateId is the GUID text of the
    /// template it was checked out from, or "Adhoc" for an ad-hoc checklist; Id names its
    /// ChecklistInstance.exp.
    /// </summary>
    public class ChecklistInstanceIdentifier
    {
        [XmlElement("Id")]
        public Guid Id;

        [XmlElement("Name")]
        public string Name;

        [XmlElement("TemplateId")]
        public string TemplateId;
    }

    /// <summary>
    /// The server's list of checklist instances.
    /// </summary>
    [XmlRoot("ArrayOfTemplateInstance")]
    public class TemplateInstances
    {
        [XmlElement("TemplateInstance")]
        public ChecklistInstanceIdentifier[] Instances;
    }
}
