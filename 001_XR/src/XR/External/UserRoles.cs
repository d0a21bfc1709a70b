/*
 * Root "ArrayOfRoles" element holding repeated "Role" entries.
 */
using System.Xml.Serialization;

namespace XR.External
{
    [XmlRoot("ArrayOfRoles")]
    public class UserRoles
    {
        [XmlElement("Role")]
        public Role[] Role;
    }
}
