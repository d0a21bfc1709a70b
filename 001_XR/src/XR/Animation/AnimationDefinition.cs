/*
 * Holds every frameset of a model animation, read from XML, and plays the selected one. Setup
 * binds each frameset's nodes. PlayFrameset wraps every frame between PreAnimationFrame and
 * PostAnimationFrame. These detach the model root, zero it and give it a fixed model scale while
 * the nodes are posed, then restore its parent and local transform. Selecting a frameset first
 * resets the previously selected one, then replays the new one at its last played frame. The
 * frameset loops rely on the count attribute matching the number of Frameset elements.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Assembly;

namespace XR.Animation
    {
    [XmlRoot("Framesets")]
    public class AnimationDefinition
        {
        #region Definition properties

        [XmlAttribute("count")]
        public int FramesetCount { get; set; }

        [XmlAttribute("type")]
        public string FramesetType { get; set; }

        [XmlElement("Frameset")]
        public List<AnimationFrameset> AnimationFrameset { get; set; }

        #endregion

        #region Animatable properties

        private bool _animationDefinitionPrepared = false;
        private int _selectedFrameset;

        #endregion

        #region Scaling

        /// <summary>
        /// A per-axis factor of 1/1000, which SetupAnimations divides by the caller's scale.
        /// </summary>
        private Vector3 _modelBuilderDefaultScale = Vector3.one / 1000f;
        private Vector3 _modelScale;

        #endregion

        #region Setup methods

        /// <summary>
        /// Given a reference to a model in the scene, establish links with any animatable nodes it's got
        /// </summary>
        /// <param name="rootTransform">The transform to search for animatable child nodes</param>
        /// <param name="scale">The scale applied to the origional parent model</param>
        public void SetupAnimations(Transform rootTransform, float scale)
            {
            if (_animationDefinitionPrepared)
                {
                return; // nothing to do
                }

            // For example, scale 2 gives 0.001 / 2 = 0.0005 on each axis, which is applied to the
            // root while frames are posed.
            _modelScale = _modelBuilderDefaultScale / scale;

            // By default GetComponentsInChildren skips inactive children, so nodes under inactive
            // objects cannot be bound here.
            List<MeshNodeViewModel> meshNodeViewModels = new List<MeshNodeViewModel>(rootTransform.GetComponentsInChildren<MeshNodeViewModel>());

            for (int i = 0; i < FramesetCount; i++)
                {
                AnimationFrameset[i].SetupAnimation(rootTransform, meshNodeViewModels);
                }

            _animationDefinitionPrepared = true;
            }

        /// <summary>
        /// Binds nodes by scene-wide name lookup and leaves _modelScale and the prepared flag
        /// untouched; repeat calls do nothing for nodes that are already bound.
        /// </summary>
        public void SetupAnimations()
            {
            for (int i = 0; i < FramesetCount; i++)
                {
                AnimationFrameset[i].SetupAnimation();
                }
            }

        public string[] GetFramesetNames()
            {
            string[] names = new string[FramesetCount];

            for (int i = 0; i < FramesetCount; i++)
                {
                names[i] = AnimationFrameset[i].Name;
                }

            return names;
            }

        public void SelectFrameset(Transform modelRoot, int selectedFrameset)
            {
            ResetFramesetAnimation(modelRoot, selectedFrameset);
            }

        public int GetFramesetFrameNumber()
            {
            return AnimationFrameset[_selectedFrameset].LastPlayedFrame;
            }

        #endregion

        #region Animation methods

        /// <summary>
        /// Interface for external objects to play the frameset
        /// </summary>
        /// <param name="modelRoot">The transform of the model (to account for offsetting)</param>
        /// <param name="frame">The frame to animate to</param>
        /// <returns>A flag for whether the last frame has been played</returns>
        public bool PlayFrameset(Transform modelRoot, int frame)
            {
            PreAnimationFrame(modelRoot);
            // FramesetType is lower-cased and compared to "absolute"; any other value selects
            // relative posing.
            AnimationFrameset[_selectedFrameset].PlayAnimation(frame, FramesetType.ToLower() == "absolute");
            PostAnimationFrame(modelRoot);

            // With FrameCount 10, any frame of 9 or more returns true.
            if (frame >= AnimationFrameset[_selectedFrameset].FrameCount - 1)
                {
                return true;
                }

            return false;
            }

        /// <summary>
        /// There is a single saved slot, so each PreAnimationFrame must be matched by its
        /// PostAnimationFrame before the next Pre call.
        /// </summary>
        TransformStruct _previousRootTransform;

        /// <summary>
        /// Offsets the animation transform to make sense of 'absolute' animations - i.e. root drawing/model layout data
        /// </summary>
        void PreAnimationFrame(Transform root)
            {
            _previousRootTransform.parent = root.parent;
            _previousRootTransform.position = root.localPosition;
            _previousRootTransform.rotation = root.localEulerAngles;
            _previousRootTransform.scale = root.localScale;

            // With the root unparented, at the origin and at _modelScale, absolute world poses
            // written to nodes end up relative to the root once it is restored.
            root.parent = null;
            root.localPosition = Vector3.zero;
            root.localEulerAngles = Vector3.zero;
            root.localScale = _modelScale;
            }

        void PostAnimationFrame(Transform root)
            {
            root.parent = _previousRootTransform.parent;
            root.localPosition = _previousRootTransform.position;
            root.localEulerAngles = _previousRootTransform.rotation;
            root.localScale = _previousRootTransform.scale;
            }

        struct TransformStruct
            {
            public Vector3 position;
            public Vector3 rotation;
            public Vector3 scale;
            public Transform parent;
            }

        bool ResetFramesetAnimation(Transform modelRoot, int selectedFrameset)
            {
            PreAnimationFrame(modelRoot);
            // This resets the frameset that was selected before the call, so switching returns the
            // old frameset's nodes to their bound pose.
            AnimationFrameset[_selectedFrameset].ResetAnimation();
            PostAnimationFrame(modelRoot);

            // The new index is not range-checked; an out-of-range value throws on the next line.
            _selectedFrameset = selectedFrameset;
            // A frameset that has never been played starts at LastPlayedFrame 0.
            PlayFrameset(modelRoot, AnimationFrameset[_selectedFrameset].LastPlayedFrame);

            return true;
            }

        #endregion
        }
    }
