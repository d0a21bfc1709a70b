using System.Xml.Serialization;

namespace XR.SnapshotSequence
{
    // XML Serializable access for the snapshot sequence data
    // used to read the snapshots.xml within an experience package:
    // one instance listed as displayed (or transparent) in a snapshot
    public class SnapshotInstance
    {
        /// <summary>
        /// The instance name as the CAD export writes it. SnapshotData.PrepareNameForInstanceLookup
        /// turns it into the name of the loaded mesh node.
        /// </summary>
        [XmlAttribute]
        public string name;
    }
}
