using UnityEngine;
using XR.Assembly;
using XR.External;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Static helpers that finish setting up a component instance loaded from a layout.
    /// </summary>
    public static class ComponentLoadManager
    {
        /// <summary>
        /// Used in cases where an instance has been loaded from a layout, 
        /// some child mesh GOs will have their top parent renamed to the root name for clarity
        /// </summary>
        public static void CreateInstanceNames(string rootName, Transform rootChild)
        {
            // The trailing colon separates the root from each child name, so a child named Arm
            // under root Robot gets "Robot:Arm:".
            CreateInstanceNamesRecursively($"{rootName}:", rootChild);
        }

        /// <summary>
        /// Stitches the root to the assembly instance
        /// </summary>
        public static void CompleteAssemblyCreation(CADAssembly assembly, GameObject root, int instanceId, CADFile assemblyCAD)
        {
            assembly.AssignMonoBehaviours(root, assemblyCAD, instanceId);
        }
        
        /// <summary>
        /// Appends all child nodes with a parent's name
        /// </summary>
        static void CreateInstanceNamesRecursively(string parentName, Transform node)
        {
            // Each level appends its own name and a colon, so names are cumulative paths from the
            // root down to this node.
            string nodeName = $"{parentName}{node.name}:";
            if(node.TryGetComponent(out MeshNodeViewModel viewModel))
            {
                viewModel.SetInstanceName(nodeName);
            }
            // Recursion continues through every child even when this node has no view model.
            foreach(Transform child in node)
            {
                CreateInstanceNamesRecursively(nodeName,child);
            }
        }
    }
}
