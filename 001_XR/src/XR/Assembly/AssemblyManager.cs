/*
 * Keeps one shared instance, created when the type loads, since the constructor is private. After
 * the base class processes a mesh container and CAD file, it passes the root's meshes to the
 * navigation manager when one exists.
 */
using UnityEngine;

namespace XR.Assembly
{
    /// <summary>
    /// This class references assemblies loaded from disk, or served on the network.
    /// </summary>
    public class AssemblyManager : BaseAssemblyManager
    {
        public static AssemblyManager Instance => _instance;
        
        public override void ManageAssembly(GameObject meshContainer, XR.External.CADFile cadfile)
        {
            base.ManageAssembly(meshContainer, cadfile);

            if (NavigationManager.Instance != null)
            {
                NavigationManager.Instance.AddMeshes(Root.transform);
            }
        }

        #region .Private
        private AssemblyManager() { }
        
        static AssemblyManager _instance = new AssemblyManager();
        #endregion
    }
}
