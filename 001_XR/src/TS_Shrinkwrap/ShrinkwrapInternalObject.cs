/*
 * One InternalObject XML element. A scene object matches it only when both its own name and its
 * parent's name agree with these attributes.
 */
using System.Xml.Serialization;
using UnityEngine;

namespace TS_Shrinkwrap
{
    public class ShrinkwrapInternalObject
    {
        [XmlAttribute("Parent")]
        public string Parent;
        [XmlAttribute("Name")]
        public string Name;

        public void SetParent(string parent)
        {
            Parent = parent;
        }

        public void SetName(string name)
        {
            Name = name;
        }
    }
}
