/*
 * Links a component to a separate grouping-indicator object whose mesh renderer shows the group.
 * SetGroupingIndicator must be called first, because the material, dimension, colour and
 * visibility methods all go through the renderer or transform it stores. A visibility flag set
 * from outside decides whether indicator visibility requests take effect. On destroy, the stored
 * callback is notified and the indicator object is destroyed too.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public class BaseGroupedComponent : MonoBehaviour
    {
        /// <summary>
        /// OnDestroy invokes this with the object cast to GroupedComponent, which gives null if the
        /// instance is not one.
        /// </summary>
        private System.Action<GroupedComponent> _onDestroyAction;
        private GameObject _groupingIndicator;
        private MeshRenderer _meshRenderer;
        private int _groupedIndex = 0;
        private bool _groupedComponentVisible = true;
        /// <summary>
        /// Added to every size passed to SetDimensions; zero unless a subclass overrides it.
        /// </summary>
        protected virtual Vector3 Padding { get { return Vector3.zero; } }

        public ComponentInstance ComponentInstance { get; set; }
        public bool IsGroupedComponentVisible { get { return _groupedComponentVisible; } }
        public int GroupedIndex { get { return _groupedIndex; } set { _groupedIndex = value; } }

        /// <summary>
        /// Stores the action invoked with the respective GroupedComponent object when it is destroyed.
        /// </summary>
        public void SetOnDestroyAction(System.Action<GroupedComponent> destroyAction)
        {
            _onDestroyAction = destroyAction;
        }

        /// <summary>
        /// Handles which prefab mesh indicates the grouped collection in the environment.
        /// </summary>
        public void SetGroupingIndicator(GameObject groupingIndicator)
        {
            _groupingIndicator = groupingIndicator;
            _meshRenderer = _groupingIndicator.GetComponent<MeshRenderer>();
        }

        /// <summary>
        /// Handles the grouping indicator material.
        /// </summary>
        public void SetRendererMaterial(Material material)
        {
            _meshRenderer.material = material;
        }

        /// <summary>
        /// Handles the grouping indicator dimensions (local scale).
        /// </summary>
        public void SetDimensions(Vector3 dimensions)
        {
            // Example: dimensions (1,2,1) with a padding of (0.1,0.1,0.1) give a scale of
            // (1.1,2.1,1.1).
            _groupingIndicator.transform.localScale = dimensions + Padding;
        }

        public Color GetCurrentMaterialColour()
        {
            return _meshRenderer.material.color;
        }

        public void SetGroupingIndicatorVisibility(bool visibility)
        {
            // While the component is marked hidden, requests are ignored and the renderer keeps
            // its current enabled state.
            if (_groupedComponentVisible)
                _meshRenderer.enabled = visibility;
        }

        /// <summary>
        /// Only stores the flag and leaves the renderer as it is; it affects later
        /// SetGroupingIndicatorVisibility calls.
        /// </summary>
        public void SetGroupedComponentVisibility(bool visibility)
        {
            _groupedComponentVisible = visibility;
        }

        private void OnDestroy()
        {
            _onDestroyAction?.Invoke(this as GroupedComponent);

            // The indicator is a separate object, so it would otherwise stay in the scene.
            if (_groupingIndicator != null)
                Destroy(_groupingIndicator);
        }
    }
}
