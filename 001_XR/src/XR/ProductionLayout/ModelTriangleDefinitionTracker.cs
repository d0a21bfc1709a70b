using UnityEngine;
using XR.Metrics;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Adds a model's triangle counts to the shared total while it is in use and takes them out
    /// when it is not.
    /// </summary>
    public class ModelTriangleDefinitionTracker : MonoBehaviour
    {
        private TriangleCountManager _triangleCountManager;
        private int _triangleCount;
        private int _instancedTriangleCount;

        /// <summary>
        /// Starts true because Initialize adds the counts right away.
        /// </summary>
        private bool _inUse = true;

        public void Initialize(int triangleCount, int instancedTriangleCount)
        {
            _triangleCountManager = TriangleCountManager.Instance;
            _triangleCount = triangleCount;
            _instancedTriangleCount = instancedTriangleCount;
            
            _triangleCountManager.AddTriangleValues(_triangleCount, _instancedTriangleCount);
           
        }

        /// <summary>
        /// Calls that do not change the state return early, so counts are never added or removed
        /// twice.
        /// </summary>
        public void ChangeCountIndicatorState(bool inUse)
        {
            if(_inUse == inUse)
            {
                return;
            }
            
            // Change state of the indicator to match that of the indicator triangle counts
            if(_inUse)
            {
                // Remove values as this is no longer in use
                _triangleCountManager.RemoveTriangleValues(_triangleCount, _instancedTriangleCount);
            }
            else
            {
                // Add the values in preparation to be used
                _triangleCountManager.AddTriangleValues(_triangleCount, _instancedTriangleCount);
            }

            _inUse = inUse;
        }
        
        /// <summary>
        /// Only counts that are still included are removed, which keeps the shared total balanced.
        /// </summary>
        private void OnDestroy()
        {
            if(_inUse)
            {
                // Remove the used values of the component
                _triangleCountManager.RemoveTriangleValues(_triangleCount, _instancedTriangleCount);
            }
        }
    }
}
