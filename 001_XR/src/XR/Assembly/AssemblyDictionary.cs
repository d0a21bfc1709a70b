/*
 * Keeps one scene-wide registry of loaded CAD assemblies, keyed by their integer instance id, and
 * keeps the product structure panel's model buttons in step with it when that panel exists. Scene
 * objects are mapped back to their assembly by walking up to a SceneryAssembly or
 * ComponentInstance parent. When neither gives a registered id and exactly one assembly is loaded,
 * that one is used. Removing an assembly tells its nodes they were deleted before the entry is
 * dropped.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.ProductionLayout;
using XR.ProductStructure;

namespace XR.Assembly
{
    public class AssemblyDictionary : MonoBehaviour
    {
        /// <summary>
        /// Set by the first instance to wake; later instances leave it unchanged. Cleared only when
        /// that same instance is destroyed.
        /// </summary>
        public static AssemblyDictionary Instance { get; private set; }

        /// <summary>
        /// Builds a new list from the dictionary values on every read, so callers can change the
        /// list without touching the registry.
        /// </summary>
        public List<CADAssembly> Assemblies => new(_loadedAssemblies.Values);

        private readonly Dictionary<int, CADAssembly> _loadedAssemblies = new();

        public bool HasInstance(int instanceId)
        {
            return _loadedAssemblies.ContainsKey(instanceId);
        }

        public void AddAssembly(CADAssembly assembly)
        {
            // A second add with the same InstanceId is logged and ignored; the first registered
            // assembly stays.
            if (_loadedAssemblies.ContainsKey(assembly.InstanceId))
            {
                Debug.LogErrorFormat("Assembly {0} has already been added to the AssemblyDictionary.",
                    assembly.TopNode.CADName);
                return;
            }

            _loadedAssemblies.Add(assembly.InstanceId, assembly);

            // The panel is optional, so the registry still works when no product structure panel
            // is in the scene.
            if (BaseProductStructurePanel.Instance != null)
            {
                BaseProductStructurePanel.Instance.AddModelButton(assembly);
            }
        }

        public void RemoveAssembly(CADAssembly assembly)
        {
            if (!_loadedAssemblies.ContainsKey(assembly.InstanceId))
            {
                Debug.LogErrorFormat("Assembly {0} isn't present in the dictionary.", assembly.TopNode.CADName);
                return;
            }

            // The panel button goes first, then the nodes are told of the deletion, and only then
            // is the entry dropped.
            if (BaseProductStructurePanel.Instance != null)
            {
                BaseProductStructurePanel.Instance.RemoveModelButton(assembly);
            }

            assembly.AssemblyDeleted();
            _loadedAssemblies.Remove(assembly.InstanceId);
        }

        public void RemoveAssembly(int instanceId)
        {
            // An unknown id is ignored without logging, unlike the overload that takes the
            // assembly.
            if (_loadedAssemblies.ContainsKey(instanceId))
            {
                RemoveAssembly(_loadedAssemblies[instanceId]);
            }
        }

        public CADAssembly GetAssembly(Transform transform)
        {
            // Lookup order is SceneryAssembly, then ComponentInstance, then the single-assembly
            // fallback; an id found on a parent that is not registered falls through to the next
            // step.
            SceneryAssembly sceneryAssembly = transform.GetComponentInParent<SceneryAssembly>();
            if (sceneryAssembly)
            {
                var instanceId = transform.GetComponentInParent<SceneryAssembly>().InstanceId;
                if (_loadedAssemblies.ContainsKey(instanceId))
                {
                    return _loadedAssemblies[instanceId];
                }
            }

            var componentInstance = transform.GetComponentInParent<ComponentInstance>();
            if (componentInstance)
            {
                var instanceId = transform.GetComponentInParent<ComponentInstance>().InstanceId;
                if (_loadedAssemblies.ContainsKey(instanceId))
                {
                    return _loadedAssemblies[instanceId];
                }
            }

            // Returns null when zero or more than one assembly is loaded, so objects that do not
            // match only resolve in a one-model scene.
            if (GetAssembly() != null)
            {
                return GetAssembly();
            }

            return null;
        }

        public CADNode GetNode(Transform transform)
        {
            CADAssembly parentAssembly = GetAssembly(transform);
            return parentAssembly?.GetNode(transform);
        }

        public void Clear()
        {
            // Values are copied first because RemoveAssembly removes dictionary entries, which
            // would break a loop running directly over the dictionary.
            List<CADAssembly> assemblyList = new();

            foreach (var assemblyPair in _loadedAssemblies)
            {
                assemblyList.Add(assemblyPair.Value);
            }

            foreach (var assembly in assemblyList)
            {
                RemoveAssembly(assembly);
            }

            if (BaseProductStructurePanel.Instance != null)
            {
                BaseProductStructurePanel.Instance.ClearPanel(false);
            }
        }

        public CADAssembly GetAssembly()
        {
            // With exactly one entry, Assemblies[0] is that entry.
            if (_loadedAssemblies.Count == 1)
            {
                return Assemblies[0];
            }

            return null;
        }

        public CADAssembly GetAssembly(int instanceId)
        {
            if (_loadedAssemblies.ContainsKey(instanceId))
            {
                return _loadedAssemblies[instanceId];
            }

            // Lists the known ids in the log, e.g. looking up 7 with ids 3 and 5 loaded logs
            // "Assembly id=7 not found (3,5)".
            Debug.Log(
                $"Assembly id={instanceId} not found ({string.Join(',', _loadedAssemblies.Keys)})");

            return null;
        }

        #region Unity Functions

        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
            }
        }

        private void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        #endregion
    }
}
