using UnityEngine;

namespace XR.ModelLoad
{
    /// <summary>
    /// The outcome of ModelLoadFactory.CreateModelFromFileAsync. When hasCompletedSuccessfully is
    /// false only errorMessage is set.
    /// </summary>
    public class ModelLoadResult
    {
        public bool hasCompletedSuccessfully;
        public string errorMessage = string.Empty;

        /// <summary>
        /// The model's root object, the first child of the container it was loaded into.
        /// </summary>
        public Transform modelRoot;

        /// <summary>
        /// Metres per model unit.
        /// </summary>
        public float unitScale = 1f;

        /// <summary>
        /// The length of the diagonal of the model's bounds, in metres.
        /// </summary>
        public float modelDiameter;

        public INodeBounds nodeBounds;
        public IAssemblyDefinition assemblyDefinition;

        /// <summary>
        /// Triangles of each distinct mesh counted once.
        /// </summary>
        public int trianglesDefined;

        /// <summary>
        /// Triangles of every mesh as often as it is placed in the model.
        /// </summary>
        public int trianglesInstanced;

        public static ModelLoadResult Failed(string errorMessage)
        {
            return new ModelLoadResult { hasCompletedSuccessfully = false, errorMessage = errorMessage };
        }
    }
}
