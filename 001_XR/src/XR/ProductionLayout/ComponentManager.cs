/*
 * Adds navigation bookkeeping around the base component manager's add and remove operations. After
 * the base class adds a mesh container, its meshes are registered with the navigation manager. On
 * removal, the assembly is dropped from the assembly dictionary and the meshes are unregistered,
 * and only then is the instance handed to the base removal. Awake publishes this object as the
 * shared base manager instance and initialises the reset manager.
 */
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR.Assembly;
using XR.External;

namespace XR.ProductionLayout
{
    public class ComponentManager : BaseComponentManager
    {
        /// <summary>
        /// Must be assigned in the inspector, because Awake calls Initialise on it without a null
        /// check.
        /// </summary>
        [SerializeField] private ResetComponentManager _resetManager = null;

        public override void Add(GameObject meshContainer, CADFile cadfile,
                                 LayoutComponent componentLayout, int instanceId,
                                 bool isRepositioned)
        {
            base.Add(meshContainer, cadfile, componentLayout, instanceId, isRepositioned);
            NavigationManager.Instance.AddMeshes(meshContainer.transform);
        }

        public override void AddFixedAssembly(CADFile cadfile, int instanceId,
                                              GameObject meshContainer, bool storeLayout = true,
                                              LayoutComponent sceneryLayout = null,
                                              int[] guideRefs = null,
                                              CADAssembly assembly = null)
        {
            base.AddFixedAssembly(cadfile, instanceId, meshContainer, storeLayout, sceneryLayout,
                                  guideRefs, assembly);
            NavigationManager.Instance.AddMeshes(meshContainer.transform);
        }

        [System.Obsolete]
        public override void Remove(int instanceId, GameObject instance)
        {
            // Both the synchronous and async removal paths do the same cleanup before delegating,
            // so the assembly dictionary and navigation stay in step whichever path is used.
            AssemblyDictionary.Instance.RemoveAssembly(instanceId);

            NavigationManager.Instance.RemoveMeshes(instance.transform, true);

            base.Remove(instanceId, instance);
        }

        public override Task RemoveAsync(int instanceId, GameObject instance)
        {
            AssemblyDictionary.Instance.RemoveAssembly(instanceId);

            NavigationManager.Instance.RemoveMeshes(instance.transform, true);

            return base.RemoveAsync(instanceId, instance);
        }

        /// <summary>
        /// Overrides the base Awake without calling it, so only the two steps here run when the
        /// object wakes.
        /// </summary>
        protected override void Awake()
        {
            BaseComponentManagerBase.Instance = this;
            _resetManager.Initialise();
        }
    }
}
