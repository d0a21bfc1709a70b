using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace Solrelia.PathAnalysis
{
    /// <summary>
    /// A recorded trail of timed nodes. Nodes is the serialised list, and _startNode plus each
    /// node's Next form the linked chain that the time queries walk.
    /// </summary>
    public class Path
    {
        /// <summary>
        /// Type of tracked object the path is tracking
        /// </summary>
        [XmlElement]
        public TrackedObjectType TrackedObjectType;

        /// <summary>
        /// Name of tracked object path is tracking
        /// </summary>
        [XmlElement]
        public string ObjectName;

        /// <summary>
        /// All the recorded path nodes
        /// </summary>
        [XmlArray("Nodes")]
        [XmlArrayItem("Node")]
        public List<PathNode> Nodes;

        [XmlElement]
        public string Color;

        [XmlIgnore] private PathNode _startNode;
        public  PathNode StartNode => _startNode;
        /// <summary>
        /// Walks the linked chain from the start node, so its cost grows with path length. It
        /// throws if no start node has been set.
        /// </summary>
        public  PathNode LastNode
        {
            get
            {
                PathNode node = _startNode;
                while (node.Next != null)
                {
                    node = node.Next;
                }

                return node;
            }
        }
        
        /// <summary>
        /// Computes elapsed time since recording started
        /// </summary>
        public float StartTime => StartNode.TimeSinceStart;
        
        /// <summary>
        /// Computes elapsed time since recording started
        /// </summary>
        public float EndTime => LastNode.TimeSinceStart;
        
        /// <summary>
        /// Total distance travelled up to the last node
        /// </summary>
        public float TotalDistance => LastNode.TotalDistanceToThisNode;

        [XmlIgnore] private PathDisplay _currentPathDisplay;
        [XmlIgnore] public  PathDisplay CurrentPathDisplay
        {
            get => _currentPathDisplay;
            set => _currentPathDisplay = value;
        }

        public string DisplayName
        {
            get
            {
                string displayName = ObjectName;
                switch (TrackedObjectType)
                {
                    case TrackedObjectType.User:
                        displayName = "User Position";
                        break;
                    case TrackedObjectType.Component:
                        // Component names come from a live lookup, so this can log warnings each
                        // time the path has no matching instance.
                        displayName = LinkedComponentInstance == null ? "Unknown Component" : LinkedComponentInstance.name;
                        break;
                }

                return displayName;
            }
        }

        public XR.ProductionLayout.ComponentInstance LinkedComponentInstance
        {
            get
            {
                // For component paths, ObjectName must hold the integer instance ID. Any other
                // value logs an error and gives null.
                if (int.TryParse(ObjectName, out var instanceID))
                {
                    var component = XR.ProductionLayout.BaseComponentManagerBase.Instance.GetComponentForInstance(instanceID);
                    if (component != null)
                    {
                        return component;
                    }

                    Debug.LogWarning($"Couldn't find component for InstanceID {instanceID}, returning null");
                }
                else
                {
                    Debug.LogError($"Couldn't parse Path Name as InstanceID int");
                }

                return null;
            }
        }
        
        #region Initialisation

        /// <summary>
        /// Nodes are serialised simply in a list, but do contain some more complex information like mesh info
        /// This function goes through and strings together that necessary data
        /// </summary>
        public void InitialiseFromXML()
        {
            // An empty list leaves _startNode null, so StartTime, EndTime and LastNode would then
            // throw.
            if (Nodes.Count > 0)
            {
                SetStartNode(Nodes[0]);
            }

            PathNode prevNode = null;
            foreach (PathNode pathNode in Nodes)
            {
                // Serialised only contains starting node for the list, and not the next as this would cause recursion
                pathNode.InitialiseFromXML(prevNode);
                prevNode = pathNode;
            }
        }

        #endregion // Initialisation

        #region Recording Methods
        
        public void SetStartNode(PathNode node)
        {
            _startNode = node;
        }

        /// <summary>
        /// Primary function for adding nodes to the path recording
        /// </summary>
        public void AddPathNode(PathNode node)
        {
            if (Nodes == null)
            {
                Nodes = new List<PathNode>();
            }

            Nodes.Add(node);
        }

        public void AddPathNodes(List<PathNode> nodes)
        {
            foreach (PathNode node in nodes)
            {
                AddPathNode(node);
            }
        }

        public void SetObjectName(string name)
        {
            this.ObjectName = name;
        }

        public void SetType(TrackedObjectType trackedObjectType)
        {
            this.TrackedObjectType = trackedObjectType;
        }

        #endregion //Recording Methods

        #region Merging

        public bool AttemptMergePath(Path otherPath)
        {
            double origEndtime = EndTime;
            Debug.LogWarning($"Merging {ObjectName}, original end time {origEndtime}, with {otherPath.ObjectName}, start time {otherPath.StartTime}");

            // Only compatible if this end time is before otherPath start time
            if (EndTime < otherPath.StartTime)
            {
                // The other path's chain is joined to this one's end. Its nodes are copied into a
                // new list first, so merging a path with itself cannot change the list being
                // enumerated.
                LastNode.SetNextPathNode(otherPath.StartNode);
                AddPathNodes(new List<PathNode>(otherPath.Nodes));

                return true;
            }

            Debug.LogError($"Couldn't merge paths, as this end time was later than other start time");
            return false;
        }

        /// <summary>
        /// Gets the node that was next recorded after a certain progress completion [0,1]
        /// </summary>
        /// <param name="progress01"></param>
        /// <returns></returns>
        public PathNode GetFirstNodeAfterProgress(float progress01)
        {
            // The time is relative to zero, not StartTime. For example, EndTime 20 and progress
            // 0.5 search for time 10.
            return GetFirstNodeAfterTime(EndTime * progress01);
        }
        
        /// <summary>
        /// Gets the node that was next recorded after a certain time elapsed
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public PathNode GetFirstNodeAfterTime(double time)
        {
            if (time < 0d)
            {
                Debug.LogError("Time was less than zero, returning null");
                return null;
            }
            
            // If time is greater than the last node, return the last node
            if (time > LastNode.TimeSinceStart)
            {
                return LastNode;
            }
            
            // Iterate to find node immediately after required time
            PathNode currentNode = _startNode;
            // Finds the first node with a time strictly greater than the target, so a target equal
            // to a node's time gives the following node. It stops at the last node.
            while (currentNode.TimeSinceStart <= time && currentNode.Next != null)
            {
                currentNode = currentNode.Next;
            }

            return currentNode;
        }
        
        #endregion //Merging
    }
}
