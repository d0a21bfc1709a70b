/*
 * An XML-mapped camera record whose five attributes are kept as raw strings. Only target, eye and
 * up_vector are exposed through read-only properties; origin and field_of_view stay as public
 * fields.
 */
using System.Xml.Serialization;

namespace XR.SnapshotSequence
{
    /**
     * Implementation of the ISnapShotCamera interface, used to position the VR camera
     */
    public class SnapshotCamera : ISnapshotCamera
    {
        public string Target => target;
        public string Eye => eye;
        public string UpVector => up_vector;
        
        [XmlAttribute]
        public string target;
        
        [XmlAttribute]
        public string eye;
        
        [XmlAttribute]
        public string up_vector;
        
        [XmlAttribute]
        public string origin;

        [XmlAttribute]
        public string field_of_view;
    }
}
