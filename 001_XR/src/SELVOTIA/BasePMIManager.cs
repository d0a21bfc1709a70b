/*
 * Keeps one PMIExperienceManager per model instance id, creating each from a prefab as a child of
 * this object and destroying it when that id is removed or everything is cleared. After every add,
 * remove or clear, it tells ApplicationManager whether at least one experience is still tracked.
 * Initialise publishes the static Instance once; OnDestroy clears it only if it still points here.
 * Instance holds this object cast with "as PMIManager", so it is null unless the concrete object
 * is a PMIManager.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.External;

namespace SELVOTIA
{
    public class BasePMIManager : MonoBehaviour
    {
        public static PMIManager Instance { get; private set; }

        [SerializeField] protected PMIInterfacePanel _pmiInterfacePanel;
        [SerializeField] private PMIExperienceManager _pmiExperienceManagerPrefab;

        /// <summary>
        /// Keyed by instance id. Dictionary.Add throws on a duplicate key, so an id must be removed
        /// before it is managed again.
        /// </summary>
        protected Dictionary<int, PMIExperienceManager> _pmiExperienceManagers = new Dictionary<int, PMIExperienceManager>();
        protected bool _hasInitialised;
        
        public PMIInterfacePanel InterfacePanel => _pmiInterfacePanel;

        public virtual void SetPMIAvailable(bool available)
        {
        }

        public virtual void ManageNewPMIExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> pmiExperiences)
        {
            // The new manager is parented under this transform and receives this object cast to
            // PMIManager.
            PMIExperienceManager pmiManager = Instantiate(_pmiExperienceManagerPrefab, transform).GetComponent<PMIExperienceManager>();
            pmiManager.Initialise(this as PMIManager);
            _pmiExperienceManagers.Add(instanceId, pmiManager);

            // Load PMI panel for each view
            pmiManager.LoadPMIExperiences(modelTransform, modelFile, pmiExperiences);

            // Recomputed after the add so the PMI toggle turns on as soon as the first experience
            // exists.
            UpdatePMIUIToggleAvailability();
        }

        public void RemoveTrackedPMIExperience(int instanceId)
        {
            // Stop tracking this experience
            if (_pmiExperienceManagers.ContainsKey(instanceId))
            {
                // DestroyExperience runs before Remove, while the manager can still be reached
                // through the dictionary. An unknown id removes nothing, but availability is still
                // refreshed.
                _pmiExperienceManagers[instanceId].DestroyExperience();
                _pmiExperienceManagers.Remove(instanceId);
            }

            UpdatePMIUIToggleAvailability();
        }

        public void RemoveTrackedPMIExperience(PMIExperienceManager pmiExperience)
        {
            if (_pmiExperienceManagers.ContainsValue(pmiExperience))
            {
                // This is a linear reverse lookup by value. The break is required because removal
                // changes the dictionary, and continuing the enumeration afterwards would throw
                // InvalidOperationException.
                foreach (var p in _pmiExperienceManagers)
                {
                    if (p.Value == pmiExperience)
                    {
                        RemoveTrackedPMIExperience(p.Key);
                        break;
                    }
                }
            }
        }

        public virtual void ClearPMIPanels()
        {
            // Ensure all panels instances have been destryoed
            foreach (var k in _pmiExperienceManagers.Keys)
            {
                // The loop only reads entries. Clearing afterwards avoids changing the collection
                // while its key enumerator is live.
                _pmiExperienceManagers[k].DestroyExperience();
            }
            _pmiExperienceManagers.Clear();

            UpdatePMIUIToggleAvailability();
        }

        public virtual void Initialise()
        {
            // Repeated calls do nothing, since _hasInitialised is never reset here.
            if (!_hasInitialised)
            {
                Instance = this as PMIManager;
                _pmiInterfacePanel.Initialise();
             
                _hasInitialised = true;
            }

            return;
        }

        protected virtual void UpdatePMIUIToggleAvailability()
        {
            bool pmiAvailable = _pmiExperienceManagers.Count > 0;
            ApplicationManager.Instance.SetPMIAvailable(pmiAvailable);
        }

        private void OnDestroy()
        {
            // The check stops a second instance being destroyed from wiping the registration of
            // the one that is live.
            if (Instance == this as PMIManager)
            {
                Instance = null;
            }
        }
    }
}
