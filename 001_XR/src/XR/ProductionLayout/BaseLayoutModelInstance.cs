using UnityEngine;

namespace XR.ProductionLayout
{
    /// <summary>
    /// The base for the _layout model instance_, in which a scenery assembly, or component,
    /// all inherit from.
    ///
    /// Contains all common properties.
    /// </summary>
    public abstract class BaseLayoutModelInstance : MonoBehaviour
    {
        XR.External.CADFile _cadFile = null;

        /// <summary>
        /// The instance id that references the selection manager's stored id.
        /// </summary>
        public int InstanceId { get; protected set; }
        /// <summary>
        /// The instance's reference CAD file data.
        /// </summary>
        public XR.External.CADFile CadFile 
        { 
            // The lookup result is returned but not stored in _cadFile, so the search is repeated
            // on every read until a subclass sets the value.
            get => _cadFile ?? SetCADFile();
            protected set => _cadFile = value;
        }

        /// <summary>
        /// Find child transform by supplied array of names.
        /// </summary>
        public Transform GetMeshByName(string[] meshPath)
        {
            // Isolate by first mesh level
            Transform foundMesh = transform; // Start chain with self, i.e. this instance transform
            // An empty meshPath throws here.
            while (foundMesh != null && foundMesh.name != meshPath[0])
                foundMesh = foundMesh.parent; // Move up the chain to the next possible parent

            if (foundMesh == null)
                return null;

            // Isolate child mesh(es)
            for (int i = 1; i < meshPath.Length; ++i)
            {
                bool found = false;
                // Children are searched from last to first, so when siblings share a name the last
                // one wins.
                for (int j = foundMesh.childCount - 1; !found && j >= 0; --j)
                {
                    if (foundMesh.GetChild(j).name == meshPath[i])
                    {
                        foundMesh = foundMesh.GetChild(j);
                        found = true;
                    }
                }
                // Any missing step makes the whole lookup return null.
                if (!found) return null;
            }

            return foundMesh;
        }

        /// <summary>
        /// A _virtual method_, that can be overridden by the appropriate sub class, if there are 
        /// specific conditions in place to return the CAD file more robustly if the default
        /// has failed from fronting this method.
        /// </summary>
        protected virtual XR.External.CADFile SetCADFile()
        {
            // Defer to anscestor component instance
            BaseLayoutModelInstance ancestorComponentInstance = transform.parent.gameObject.GetComponentInParent<BaseLayoutModelInstance>();
            if (ancestorComponentInstance == null)
            {
                Debug.LogWarning($"[Instance] failed to get instance type for {this}");
                return null;
            }

            // Returns the ancestor's CadFile, which may itself search further up the hierarchy.
            if (ancestorComponentInstance is ComponentInstance componentInstance)
                return componentInstance.CadFile;
            else if (ancestorComponentInstance is SceneryAssembly sceneryAssembly)
                return sceneryAssembly.CadFile;

            Debug.LogWarning($"[Instance] failed to get instance type for {this}");
            return null;
        }
    }
}
