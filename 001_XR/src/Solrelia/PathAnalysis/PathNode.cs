/*
 * Stores one sample of a recorded path, a pose plus an elapsed time, as string attributes for
 * XmlSerializer, and links samples into a doubly linked list. The Vector3 and Quaternion
 * properties convert between Unity world space and XR space on every get and set, and store the XR
 * value as text. Nodes built live use Initialise. Nodes read from XML already have their fields
 * filled by deserialisation and only need InitialiseFromXML to restore their links, which are not
 * serialised.
 */
using XR.Utility;
using UnityEngine;
using System.Xml.Serialization;

namespace Solrelia.PathAnalysis
{
    public class PathNode
    {
        [XmlAttribute("Position")]
        public string PositionString;
        
        [XmlIgnore]
        public Vector3 Position
        {
            get { return PositionString.ToVector3().ToWorldSpace();}
            set { PositionString = value.ToXRSpace().ToFullString(); }
        }
        
        [XmlAttribute("GlobalPosition")]
        public string GlobalPositionString;
        
        [XmlIgnore]
        public Vector3 GlobalPosition
        {
            get { return GlobalPositionString.ToVector3().ToWorldSpace();}
            set { GlobalPositionString = value.ToXRSpace().ToFullString(); }
        }

        [XmlAttribute("Rotation")]
        public string RotationString;
        
        [XmlIgnore]
        public Quaternion Rotation
        {
            get { return Quaternion.Euler(RotationString.ToVector3().RotationToWorldSpace()); }
            set { RotationString = value.eulerAngles.RotationToXRSpace().ToFullString(); }
        }
        
        [XmlAttribute("ElapsedTime")]
        public float TimeSinceStart;

        [XmlIgnore]
        private PathNode _previousPathNode;

        [XmlIgnore]
        private PathNode _nextPathNode;

        [XmlIgnore]
        public PathNode Previous { get { return _previousPathNode; } }
        
        [XmlIgnore]
        public PathNode Next { get { return _nextPathNode; } }

        /// <summary>
        /// Straight-line distance in world space to the previous node; 0 for the first node.
        /// </summary>
        public float DistanceToPrevious
        {
            get
            {
                if (_previousPathNode == null)
                {
                    return 0;
                }

                return Vector3.Distance(Position, Previous.Position);
            }
        }

        /// <summary>
        /// Example: previous at 1.5 s and this node at 2.0 s gives 0.5. The subtraction is done in
        /// float and then widened to double.
        /// </summary>
        public double TimeSincePrevious
        {
            get
            {
                if (_previousPathNode == null)
                {
                    return 0;
                }
                
                return TimeSinceStart - _previousPathNode.TimeSinceStart;
            }
        }

        /// <summary>
        /// Walks back to the first node, adding each hop, so the cost grows with the node's
        /// position in the path. Example: hops of 1 m and 2 m give 3 m at the third node.
        /// </summary>
        public float TotalDistanceToThisNode
        {
            get
            {
                var totalDistance = DistanceToPrevious;
                var previousNode = this;

                while (previousNode.Previous != null)
                {
                    previousNode = previousNode.Previous;
                    totalDistance += previousNode.DistanceToPrevious;
                }

                return totalDistance;
            }
        }

        public void InitialiseAsFirstInPath(Vector3 position, Quaternion facingRotation, float timeSinceStart)
        {
            Initialise(position, facingRotation, timeSinceStart, null);
        }
        
        /// <summary>
        /// Linking to previousNode also sets that node's Next to this one, so both directions stay
        /// consistent.
        /// </summary>
        public void Initialise(Vector3 position, Quaternion facingRotation, float timeSinceStart, PathNode previousNode)
        {
            Position = position;
            Rotation = facingRotation;
            TimeSinceStart = timeSinceStart;
            
            _previousPathNode = previousNode;

            if (_previousPathNode != null)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }
        
        // for serialised path nodes
        public void InitialiseFromXML(PathNode previousNode)
        {
            _previousPathNode = previousNode;

            if (_previousPathNode != null)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }

        /// <summary>
        /// SetPreviousPathNode and SetNextPathNode call each other only while the other side does
        /// not already point back, so the mutual call stops after one hop. The argument must not be
        /// null, since it is dereferenced.
        /// </summary>
        public void SetPreviousPathNode(PathNode previous)
        {
            _previousPathNode = previous;

            if (_previousPathNode.Next != this)
            {
                _previousPathNode.SetNextPathNode(this);
            }
        }
        
        public void SetNextPathNode(PathNode next)
        {
            _nextPathNode = next;

            if (_nextPathNode.Previous != this)
            {
                _nextPathNode.SetPreviousPathNode(this);
            }
        }
    }
}
