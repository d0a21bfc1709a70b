using System;
using UnityEngine;
using XR.General;

namespace Solrelia.Alignment
{
    /// <summary>
    /// A selectable face of an alignable object; selection is forwarded to the callback set by
    /// EstablishCallback.
    /// </summary>
    public class AlignableSurface : MonoBehaviour, ISelectionHandler
    {
        [SerializeField] private MeshRenderer _meshRenderer;

        private Action _selectionAction;
        private AlignableSurfaceSide _alignableSurfaceSide;

        private void Selected(GazeRayHandler rayHandler = null)
        {
            // Throws if EstablishCallback has not been called first, since the action is never
            // defaulted.
            _selectionAction.Invoke();
        }

        /// <summary>
        /// Establish action to call when the object is selected along with the index for identifying it.
        /// </summary>
        public void EstablishCallback(Action callback, int index)
        {
            _selectionAction = callback;
            // The index is cast straight to the side enum, so it must follow that enum's order.
            _alignableSurfaceSide = (AlignableSurfaceSide) index;
        }
        
        public AlignableSurfaceSide GetAlignableSurfaceSide()
        {
            return _alignableSurfaceSide;
        }

        /// <summary>
        /// Returns the mesh renderer attached to this object for swapping materials for various states.
        /// </summary>
        public MeshRenderer GetSurfaceRenderer()
        {
            return _meshRenderer;
        }

        #region Interfaces

        public void OnSelect(IGazeRay rayHandler = null)
        {
            // The gaze ray is not passed on; selection depends only on the stored callback.
            Selected();
        }
        #endregion
    }
}
