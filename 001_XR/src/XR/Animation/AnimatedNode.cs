/*
 * Binds one animated instance read from XML to a scene GameObject and poses it frame by frame.
 * Either EstablishAnimation overload finds the object, by name among the given mesh nodes or
 * across the whole scene, with the name "NULL" meaning the model root. It then records the
 * object's local transform for ResetNode and precomputes a world pose for every frame.
 * EvaluateCurve applies the cached pose in absolute mode, or recomputes a local pose from the raw
 * frame values otherwise. Until an object is found, no frames are cached and evaluation and reset
 * do nothing.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Assembly;

namespace XR.Animation
    {
    public class AnimatedNode
        {
        [XmlAttribute("Name")]
        public string NodeName { get; set; }

        [XmlElement("Frame")]
        public List<AnimationFrame> AnimationFrames { get; set; }

        private GameObject _node;
        private Vector3 _resetPositionValue;
        private Quaternion _resetRotationValue;
        private Vector3 _resetScaleValue;

        /// <summary>
        /// Keyed by position in AnimationFrames (0 to Count-1), not by each frame's FrameNumber,
        /// and filled only once a node has been found.
        /// </summary>
        readonly Dictionary<int, FrameData> _frameDataDictionary = new Dictionary<int, FrameData>();

        private struct FrameData
            {
            public Vector3 eulerAngles;
            public Vector3 position;
            }

        public void EstablishAnimation(Transform rootTransform, List<MeshNodeViewModel> meshNodeViewModels)
            {
            // Unity's bool conversion is false for null or destroyed objects, so this returns once
            // a node is bound; that also keeps the Add calls below from meeting duplicate keys on
            // a second call.
            if (_node)
                {
                return;
                }

            GameObject temp = null;

            if (NodeName == "NULL")
                {
                temp = rootTransform.gameObject;
                }
            else
                {
                // The first mesh node whose GameObject name matches wins; no match leaves temp
                // null and the node unbound.
                foreach (MeshNodeViewModel node in meshNodeViewModels)
                    {
                    if (node.gameObject.name == NodeName)
                        {
                        temp = node.gameObject;
                        break;
                        }
                    }
                }

            if (temp != null)
                {
                // NB: because we're mutating the position and rotation of the local transform, we need to reset these values in order
                // to be played the animation again - this is notably different to resetting the node which uses the parent transform
                _node = temp;
                _resetPositionValue = _node.transform.localPosition;
                _resetRotationValue = _node.transform.localRotation;
                _resetScaleValue = _node.transform.localScale;

                int count = AnimationFrames.Count;
                for (int i = 0; i < count; i++)
                    {
                    FrameData localFrameData = new FrameData();

                    // Location indices 3-5 give the up vector with z negated and 6-8 the forward
                    // vector with x and y negated, so each Location array needs at least 12
                    // values.
                    Vector3 pos = new Vector3((float)AnimationFrames[i].Location[3], (float)AnimationFrames[i].Location[4], -(float)AnimationFrames[i].Location[5]);
                    Quaternion q = Quaternion.LookRotation(new Vector3(-(float)AnimationFrames[i].Location[6], -(float)AnimationFrames[i].Location[7], (float)AnimationFrames[i].Location[8]), pos);
                    // Example: q.eulerAngles of (10, 20, 30) is stored as (-10, -20, 30).
                    localFrameData.eulerAngles = new Vector3(-q.eulerAngles.x, -q.eulerAngles.y, q.eulerAngles.z);
                    // Indices 9-11 are divided by 1000 with no sign change, so (1500, 0, 250)
                    // becomes (1.5, 0, 0.25).
                    localFrameData.position = new Vector3((float)AnimationFrames[i].Location[9] / 1000f, (float)AnimationFrames[i].Location[10] / 1000f, (float)AnimationFrames[i].Location[11] / 1000f);

                    _frameDataDictionary.Add(i, localFrameData);
                    }
                }
            }

        public void EstablishAnimation()
            {
            if (_node)
                {
                return;
                }

            GameObject temp;

            if (NodeName == "NULL")
                {
                // In this overload "NULL" maps to the AssemblyManager root rather than to a
                // passed-in transform.
                temp = AssemblyManager.Instance.Root;
                }
            else
                {
                // GameObject.Find only returns active objects, and returns one of them when
                // several share the name.
                temp = GameObject.Find(NodeName);
                }

            if (temp != null)
                {
                // NB: because we're mutating the position and rotation of the local transform, we need to reset these values in order
                // to be played the animation again - this is notably different to resetting the node which uses the parent transform
                _node = temp;
                _resetPositionValue = _node.transform.localPosition;
                _resetRotationValue = _node.transform.localRotation;
                _resetScaleValue = _node.transform.localScale;

                int count = AnimationFrames.Count;
                for (int i = 0; i < count; i++)
                    {
                    FrameData localFrameData = new FrameData();

                    Vector3 pos = new Vector3((float)AnimationFrames[i].Location[3], (float)AnimationFrames[i].Location[4], -(float)AnimationFrames[i].Location[5]);
                    Quaternion q = Quaternion.LookRotation(new Vector3(-(float)AnimationFrames[i].Location[6], -(float)AnimationFrames[i].Location[7], (float)AnimationFrames[i].Location[8]), pos);
                    localFrameData.eulerAngles = new Vector3(-q.eulerAngles.x, -q.eulerAngles.y, q.eulerAngles.z);
                    localFrameData.position = new Vector3((float)AnimationFrames[i].Location[9] / 1000f, (float)AnimationFrames[i].Location[10] / 1000f, (float)AnimationFrames[i].Location[11] / 1000f);

                    _frameDataDictionary.Add(i, localFrameData);
                    }
                }
            }

        public void EvaluateCurve(int frame, bool absolute)
            {
            if (!_node)
                {
                return;
                }

            if (absolute)
                {
                // Absolute mode writes world position and angles from the cache; a frame outside 0
                // to Count-1 throws KeyNotFoundException.
                _node.transform.position = _frameDataDictionary[frame].position;
                _node.transform.eulerAngles = _frameDataDictionary[frame].eulerAngles;
                }
            else
                {
                Quaternion q = Quaternion.LookRotation(new Vector3(-(float)AnimationFrames[frame].Location[6], -(float)AnimationFrames[frame].Location[7], (float)AnimationFrames[frame].Location[8]),
                                                       new Vector3((float)AnimationFrames[frame].Location[3], (float)AnimationFrames[frame].Location[4], -(float)AnimationFrames[frame].Location[5]));
                // Relative mode writes local values and swaps the x and y Euler angles without
                // negating them, so (10, 20, 30) becomes (20, 10, 30); the position's z is
                // negated, so (1500, 0, 250) becomes (1.5, 0, -0.25).
                _node.transform.localEulerAngles = new Vector3(q.eulerAngles.y, q.eulerAngles.x, q.eulerAngles.z);
                _node.transform.localPosition = new Vector3((float)AnimationFrames[frame].Location[9] / 1000f, (float)AnimationFrames[frame].Location[10] / 1000f,
                                                            -(float)AnimationFrames[frame].Location[11] / 1000f);
                }
            }

        public void ResetNode()
            {
            if (_node == null)
                {
                return;
                }

            // Restores the local values captured when the node was bound, undoing the writes of
            // either mode.
            _node.transform.SetLocalPositionAndRotation(_resetPositionValue, _resetRotationValue);
            _node.transform.localScale = _resetScaleValue;
            }
        }
    }
