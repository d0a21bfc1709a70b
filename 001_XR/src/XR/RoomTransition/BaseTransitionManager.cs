/*
 * Scene-wide access point that forwards model setup, quad tree switching and sphere radii to a
 * serialized TransitionHandler. Awake makes this object the static Instance, replacing any
 * previous one, and OnDestroy removes the handler's object along with it.
 */
using UnityEngine;

namespace XR.RoomTransition
{
    public class BaseTransitionManager : MonoBehaviour
    {
        [SerializeField]
        private TransitionHandler _transitionHandler;
        [SerializeField]
        private Material _transitionerBoxMaterial;

        public static TransitionManager Instance { get; private set; }

        /// <summary>
        /// Unlike the other forwarding methods, this one and GetTransitionHandlerTransform assume
        /// _transitionHandler is assigned.
        /// </summary>
        public void ActivateQuadTrees()
        {
            _transitionHandler.ActivateQuadTrees();
        }

        public void Initialise(Bounds ModelBounds, GameObject modelRoot, bool baseScenery = false)
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.Initialise(ModelBounds, _transitionerBoxMaterial, modelRoot, baseScenery);
            }
        }

        public void InitialiseBoundingBox(GameObject box)
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.InitialiseBoundingBox(box);
            }
        }

        public void UpdateSpheres(float InnerSphereRadius, float OuterSphereRadius)
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.UpdateSpheres(InnerSphereRadius, OuterSphereRadius);
            }
        }

        public void DisableQuadTrees()
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.DisableQuadTrees();
            }
        }

        public void EnableQuadTrees()
        {
            if (_transitionHandler != null)
            {
                _transitionHandler.EnableQuadTrees();
            }
        }

        public Transform GetTransitionHandlerTransform()
        {
            return _transitionHandler.transform;
        }

        /// <summary>
        /// The previous Instance component is destroyed, not its game object. The cast leaves
        /// Instance null when this object is not a TransitionManager.
        /// </summary>
        protected virtual void Awake()
        {
            if (Instance != null)
            {
                Destroy(Instance);
            }

            Instance = this as TransitionManager;
        }

        protected virtual void OnDestroy()
        {
            if (_transitionHandler != null)
            {
                // The handler's whole game object is destroyed because the handler moves itself
                // under the camera and would otherwise outlive this manager.
                Destroy(_transitionHandler.gameObject);
            }

            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
