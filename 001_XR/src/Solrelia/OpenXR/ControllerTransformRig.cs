/*
 * Exposes inspector-assigned transforms that mark each controller button, a tools anchor and a
 * controller canvas anchor, each through a read-only property. Nothing in the class sets, moves or
 * checks these transforms, so a property reads as null when its field is left unassigned in the
 * inspector.
 */
using UnityEngine;

namespace Solrelia.OpenXR
{
    /// <summary>
    /// Provides transform locations of controller buttons.
    /// Handled via a prefab within the controller.
    /// </summary>
    public class ControllerTransformRig : MonoBehaviour

    {
        // ----------------- INSPECTOR ASSIGNED -------------------

        [Header("Controller Button Transforms")]
        [SerializeField]
        private Transform _triggerPosition;
        /// <summary>
        /// Getter only, so other code can read the transform but cannot replace it; changing it
        /// means reassigning the field in the inspector.
        /// </summary>
        public Transform TriggerPosition { get { return _triggerPosition; } }

        [SerializeField]
        private Transform _gripPosition;
        public Transform GripPosition { get { return _gripPosition; } }

        [SerializeField]
        private Transform _directionalInputPosition;
        public Transform DirectionalInputPosition { get { return _directionalInputPosition; } }

        [SerializeField]
        private Transform _menuButtonPosition;
        public Transform MenuButtonPosition { get { return _menuButtonPosition; } }

        [SerializeField]
        private Transform _additionalButtonPosition;
        public Transform AdditionalButtonPosition { get { return _additionalButtonPosition; } }

        [Header("Tools Anchor")]
        [SerializeField]
        private Transform _toolsAnchorPosition;
        public Transform ToolsAnchorPosition { get { return _toolsAnchorPosition; } }

        [Header("Controller Canvas Anchor")]
        [SerializeField]
        private Transform _controllerCanvasAnchorPosition;
        public Transform ControllerCanvasAnchorPosition { get { return _controllerCanvasAnchorPosition; } }
    }
}
