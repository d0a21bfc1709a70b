using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Assembly;

namespace XR.Animation
    {
    public class AnimationFrameset
        {
        #region Definition properties

        [XmlAttribute("name")]
        public string Name { get; set; }

        [XmlAttribute("frame_count")]
        public int FrameCount { get; set; }

        [XmlAttribute("num_instances")]
        public int InstancesCount { get; set; }

        [XmlElement("Instance")]
        public List<AnimatedNode> AnimationNodes { get; set; }

        #endregion

        #region Animatable properties

        [XmlIgnore]
        public int LastPlayedFrame { get; private set; }

        #endregion

        #region Setup methods

        public void SetupAnimation(Transform rootTransform, List<MeshNodeViewModel> meshNodeViewModels)
            {
            // Iterate through all animatable nodes and are given references to them (or their inverse)
            for (int i = 0; i < AnimationNodes.Count; i++)
                {
                AnimationNodes[i].EstablishAnimation(rootTransform, meshNodeViewModels);
                }
            }

        public void SetupAnimation()
            {
            // Iterate through all animatable nodes and are given references to them (or their inverse)
            for (int i = 0; i < AnimationNodes.Count; i++)
                {
                AnimationNodes[i].EstablishAnimation();
                }
            }

        #endregion

        #region Animation methods

        /// <summary>
        /// Animate all animatable nodes to the given frame
        /// </summary>
        /// <param name="frame">The frame index to animate to</param>
        /// <param name="absolute">Flag to define relative or absolute positioning</param>
        public void PlayAnimation(int frame, bool absolute)
            {
            // Recorded before playback so that a frameset can resume at this frame when it is
            // reselected.
            LastPlayedFrame = frame;

            for (int i = 0; i < AnimationNodes.Count; i++)
                {
                AnimationNodes[i].EvaluateCurve(frame, absolute);
                }
            }

        public void ResetAnimation()
            {
            for (int i = 0; i < AnimationNodes.Count; i++)
                {
                AnimationNodes[i].ResetNode();
                }
            }

        #endregion
        }
    }
