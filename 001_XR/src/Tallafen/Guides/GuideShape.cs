/*
 * Places a library shape in a guide and keeps its label, animation and scale in the shape's
 * instance data. A new shape goes through InitialiseAsNew, which registers its data, puts it one
 * unit in front of the main camera and saves its pose on the current step. A loaded shape goes
 * through InitialiseFromData, which pairs with stored data, applies the stored scale and settings,
 * and starts hidden. Both call Setup first, which records the rest pose of the first child.
 * ResetVisual returns that child to the rest pose, and Update animates it from there every frame
 * using the flags in CurrentAnimation.
 */
using System;
using Tallafen.Guides.Labels;
using Tallafen.Guides.XML;
using UnityEngine;

namespace Tallafen.Guides
{
    /// <summary>
    /// A shape from the shape library placed in a guide (arrow, hand, symbol or area), with an
    /// optional label and an animation of its visual, the first child of the shape.
    /// </summary>
    public class GuideShape : GuidesObject
    {
        /// <summary>
        /// Bobbing height (metres), bobbing and blipping speed (radians per second), rotation
        /// speed (degrees per second) and blip size (fraction of the scale).
        /// </summary>
        private const float BOB_HEIGHT = 0.05f;
        private const float ANIMATION_SPEED = 3f;
        private const float ROTATE_SPEED = 90f;
        private const float BLIP_SIZE = 0.2f;

        public ShapeType Type { get; private set; }
        public ShapeAnimationType CurrentAnimation { get; private set; }
        public string Label { get; private set; } = string.Empty;

        /// <summary>
        /// The first child, or null when the shape has no children, in which case Update animates
        /// nothing; the three fields below hold its local rest pose as read in Setup.
        /// </summary>
        private Transform _visual;
        private Vector3 _visualPosition;
        private Quaternion _visualRotation;
        private Vector3 _visualScale;
        /// <summary>
        /// Seconds since the last reset; it only grows while an animation runs and drives the sine
        /// and rotation terms in Update.
        /// </summary>
        private float _animationTime;

        /// <summary>
        /// A shape the author has just added: placed in front of the user and visible from the
        /// current step on.
        /// </summary>
        public void InitialiseAsNew(string shapeName, Shape shape)
        {
            Setup(shapeName, shape.Type, shape.Sprite);
            // The data must exist before SaveData below writes the pose and scale into it.
            ShapesManager.Instance.AddShapeToData(this, shape);

            if (Camera.main != null)
            {
                // Without a main camera the shape keeps its prefab pose.
                ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward;
                // Faces along the camera's view direction and is kept upright by Vector3.up.
                ActiveTransform.rotation = Quaternion.LookRotation(Camera.main.transform.forward, Vector3.up);
            }
            SaveData(_stepTracker.CurrentStep);

            _stepTracker.StartMonitoring(this);
            SetActiveState(true);
        }

        public void InitialiseFromData(string shapeName, int instanceIndex)
        {
            var library = ShapesManager.Instance.ShapeLibrary;
            // When the name is not in the library, shape stays null and Setup gets the default
            // type and no thumbnail instead of failing.
            library.TryGetValue(shapeName, out var shape);
            Setup(shapeName, shape != null ? shape.Type : default, shape != null ? shape.Sprite : null);

            DataManager.PairWithShapeData(this, shapeName, instanceIndex);
            var data = DataManager.GetShapeData(this);
            // Falls back to the library name when no name is stored.
            Name = data.Name ?? shapeName;
            if (!string.IsNullOrEmpty(data.Scale))
            {
                // An empty stored scale keeps the prefab's scale.
                ActiveTransform.localScale = GuidesHelpers.GetV3(data.Scale);
            }
            // Runs after Setup because ApplyData resets the child to the rest pose that Setup
            // recorded.
            ApplyData(data);

            _stepTracker.StartMonitoring(this);
            // Starts hidden; the visibility stored for a step is applied when that step is loaded.
            SetActiveState(false);

            // A label is made only for stored, non-empty text, and only when a label manager
            // exists.
            if (!string.IsNullOrEmpty(Label) && LabelManager.Instance != null)
            {
                LabelManager.Instance.AddShapeLabel(this);
            }
        }

        public void SetLabelText(string text)
        {
            // Null becomes an empty string, so Label is never null.
            Label = text ?? string.Empty;
            var data = ShapeData;
            if (data != null) data.Label = Label;
        }

        public void SetAnimation(ShapeAnimationType animation)
        {
            CurrentAnimation = animation;
            // Puts the child back at rest and the clock at zero, so switching animations leaves no
            // leftover offset, angle or scale.
            ResetVisual();
            var data = ShapeData;
            if (data != null) data.Animation = animation;
        }

        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            // Hidden shapes stay visible in author mode when the hidden-objects setting is on.
            // Only renderers and colliders are switched, so the game object and its Update keep
            // running.
            bool visible = active || (_guidesManager != null && _guidesManager.IsAuthorMode && GuidesSettings.Instance.HiddenObjectsVisible);
            foreach (var shapeRenderer in GetComponentsInChildren<Renderer>(true))
            {
                shapeRenderer.enabled = visible;
            }
            foreach (var shapeCollider in GetComponentsInChildren<Collider>(true))
            {
                shapeCollider.enabled = visible;
            }
        }

        /// <summary>
        /// Keeps the scale with the shape's data, with the pose of the step.
        /// </summary>
        public override void SaveData(Guid stepId)
        {
            base.SaveData(stepId);
            var data = ShapeData;
            if (data != null && _guidesManager.IsAuthorMode)
            {
                data.Scale = GuidesHelpers.GetString(ActiveTransform.localScale);
            }
        }

        public override void Delete()
        {
            if (LabelManager.Instance != null)
            {
                // The label is removed first, because base.Delete destroys this object.
                LabelManager.Instance.DestroyShapeLabel(this);
            }
            base.Delete();
        }

        /// <summary>
        /// Null when there is no data manager or no data; the setters check for this before
        /// writing.
        /// </summary>
        protected ShapeInstanceXML ShapeData => DataManager != null ? DataManager.GetShapeData(this) : null;

        /// <summary>
        /// Applies the stored settings of the shape; subclasses add their own.
        /// </summary>
        protected virtual void ApplyData(ShapeInstanceXML data)
        {
            Label = data.Label ?? string.Empty;
            CurrentAnimation = data.Animation;
            ResetVisual();
        }

        private void Setup(string shapeName, ShapeType type, Sprite sprite)
        {
            ObjectType = GuideObjectType.Shape;
            Type = type;
            Name = shapeName;
            Thumbnail = sprite;
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;
            CompInstance = GetComponent<XR.ProductionLayout.ComponentInstance>();

            if (transform.childCount > 0)
            {
                // Only the first child is animated, and its local pose is the rest pose that every
                // animation starts from.
                _visual = transform.GetChild(0);
                _visualPosition = _visual.localPosition;
                _visualRotation = _visual.localRotation;
                _visualScale = _visual.localScale;
            }
        }

        private void ResetVisual()
        {
            _animationTime = 0f;
            if (_visual != null)
            {
                _visual.localPosition = _visualPosition;
                _visual.localRotation = _visualRotation;
                _visual.localScale = _visualScale;
            }
        }

        private void Update()
        {
            // Returns before the clock advances, so the child stays where ResetVisual last put it.
            if (_visual == null || CurrentAnimation == ShapeAnimationType.None)
            {
                return;
            }

            _animationTime += Time.deltaTime;
            // The value is read as bit flags, so bobbing, rotating and blipping can run together.
            var animation = (int)CurrentAnimation;

            if ((animation & (int)ShapeAnimationType.Bobbing) != 0)
            {
                // Rises and falls by up to BOB_HEIGHT around the rest position; at 3 rad/s one
                // full cycle takes 2π/3 ≈ 2.09 s.
                _visual.localPosition = _visualPosition + Vector3.up * (Mathf.Sin(_animationTime * ANIMATION_SPEED) * BOB_HEIGHT);
            }
            if ((animation & (int)ShapeAnimationType.Rotating) != 0)
            {
                // Turns about the child's local up axis, making a full turn every 4 s at 90
                // degrees per second.
                _visual.localRotation = _visualRotation * Quaternion.AngleAxis(_animationTime * ROTATE_SPEED, Vector3.up);
            }
            if ((animation & (int)ShapeAnimationType.Blipping) != 0)
            {
                // The scale factor runs from 1 to 1.2. Because the absolute sine peaks twice per
                // cycle, a blip comes every π/3 ≈ 1.05 s.
                float blip = 1f + Mathf.Abs(Mathf.Sin(_animationTime * ANIMATION_SPEED)) * BLIP_SIZE;
                _visual.localScale = _visualScale * blip;
            }
        }
    }
}
