/*
 * Remembers the scenery assembly root this object came from and exposes it read-only.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace XR.ProductionLayout
{
    public class SceneryAssemblyMemoryHelper : MonoBehaviour
    {
        [SerializeField] private SceneryAssembly _originalSceneryAssemblyRoot;
        public SceneryAssembly OriginalSceneryAssemblyRoot { get {  return _originalSceneryAssemblyRoot;  } }

        private bool _hasInitialised;

        /// <summary>
        /// Only the first call takes effect, and it overwrites any root assigned in the inspector;
        /// later calls are ignored.
        /// </summary>
        public void Initialise(SceneryAssembly assemblyRoot)
        {
            if (_hasInitialised)
                return;
            
            this._originalSceneryAssemblyRoot = assemblyRoot;
            _hasInitialised = true;
        }
    }
}
