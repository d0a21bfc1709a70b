using System.Collections.Generic;
using UnityEngine;
using System.Linq;

namespace Solrelia.Panels
{
    /// <summary>
    /// Central registry of floating panels. Instance is set on the first Awake of each manager, so
    /// a later manager takes over.
    /// </summary>
    public class PanelsManager : MonoBehaviour
    {
        public static PanelsManager Instance { get; private set; }

        [SerializeField] private Transform _panelsParent;
        [SerializeField] private PanelsManagerInterface _interface;
        [SerializeField] private List<BasePanelBehaviour> _allPanels = new List<BasePanelBehaviour>();

        private bool _hasInitialised;

        #region Public Accessors
        public Transform PanelsParent { get => _panelsParent; }
        public List<BasePanelBehaviour> AllPanels { get => _allPanels; }

        /// <summary>
        /// A new filtered list is built on every read. Destroyed panels compare equal to null and
        /// are skipped.
        /// </summary>
        public List<BasePanelBehaviour> AllAvailablePanels { get => _allPanels.Where(panel => panel != null && panel.IsAvailable).ToList(); }

        #endregion

        #region Unity Methods
        private void Awake()
        {
            Initialise();
        }

        private void Initialise()
        {
            if(!_hasInitialised)
            {
                Instance = this;

                _hasInitialised = true;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Dynamically link this Panels Manager to an Interface object
        /// </summary>
        public void LinkInterface(PanelsManagerInterface managerInterface)
        {
            // The spawn parent is taken from the interface. Panels linked before this call are
            // parented using the earlier value.
            _interface = managerInterface;
            _panelsParent = _interface.PanelsParent;

            UpdateInterface();
        }

        /// <summary>
        /// Update the interface to match the data of the manager
        /// </summary>
        public void UpdateInterface()
        {
            if (_interface != null)
                _interface.UpdateInterface();
        }

        /// <summary>
        /// Set the active state of the display interface
        /// </summary>
        /// <param name="active">Whether or not the display interface should be active</param>
        public void SetPanelsDisplayActiveState(bool active)
        {
            if (_interface != null)
            {
                _interface.gameObject.SetActive(active);
                _interface.UpdateInterface();
            }
        }

        /// <summary>
        /// Add a <see cref="BasePanelBehaviour"/> to the managed list of Panels
        /// </summary>
        #region Panel Link Management
        public void LinkPanel(BasePanelBehaviour panel)
        {
            // Duplicate links are ignored. A missing parent is only logged, and the panel is then
            // placed at the scene root.
            if (!_allPanels.Contains(panel))
            {
                if (_panelsParent == null)
                {
                    Debug.LogError("Panels Spawn Parent is null when setting parent for Panel: " + panel.DisplayName);
                }
                // worldPositionStays is false, so the panel keeps its local pose relative to the
                // new parent.
                panel.transform.SetParent(_panelsParent, false);
                panel.transform.SetAsLastSibling();
                _allPanels.Add(panel);
                UpdateInterface();
            }
        }

        /// <summary>
        /// Remove a <see cref="BasePanelBehaviour"/> from the managed list of Panels
        /// </summary>
        public void UnlinkPanel(BasePanelBehaviour panel)
        {
            if (_allPanels.Remove(panel))
                UpdateInterface();
        }
        #endregion

        /// <summary>
        /// Move a <see cref="BasePanelBehaviour"/> to the front of the player and invoke its summon action
        /// </summary>
        public void SummonPanel(BasePanelBehaviour panel)
        {
            // If the list interface is more than 1 m from the camera, the panel is placed 1 m in
            // front of the view. Otherwise it is placed beside the interface, 20% of the way
            // toward the camera.
            Vector3 dir = _interface.transform.position - Camera.main.transform.position;

            if (dir.magnitude > 1f)
            {
                panel.transform.position = Camera.main.transform.position + Camera.main.transform.forward;
            }
            else
            {
                panel.transform.position = _interface.transform.position - dir * 0.2f;
            }

            if(panel.SummonPanelAction != null)
                panel.SummonPanelAction();
        }


        /// <summary>
        /// Get the <see cref="BasePanelBehaviour"/>s contained by this <see cref="PanelsManager"/> and removes null entries in the list
        /// </summary>
        public List<BasePanelBehaviour> GetAvailablePanelsSorted()
        {
            // The loop walks backwards so that removing entries does not skip any.
            for (int i = _allPanels.Count-1; i >= 0; i--)
            {
                if (_allPanels[i] == null)
                    _allPanels.Remove(_allPanels[i]);
            }

            BasePanelBehaviour[] sortedArray = AllAvailablePanels.ToArray();

            if (sortedArray != null)
                System.Array.Sort(sortedArray, delegate (BasePanelBehaviour x, BasePanelBehaviour y)
                    {
                        // The sort is ordinal by display name. string.Compare orders null names
                        // first.
                        return string.Compare(x.DisplayName, y.DisplayName);
                    });

            return sortedArray.ToList();
        }

        /// <summary>
        /// Minimise all showing available <see cref="BasePanelBehaviour"/>s not in the provided list and return them
        /// </summary>
        public List<BasePanelBehaviour> MinimiseAvailablePanels(List<BasePanelBehaviour> panelsToKeepMaximised = null)
        {
            List<BasePanelBehaviour> panelTempOpen = new List<BasePanelBehaviour>();

            foreach (var panel in AllAvailablePanels)
            {
                if (panelsToKeepMaximised == null || panelsToKeepMaximised.Contains(panel) == false)
                {
                    if (panel.IsShowing)
                    {
                        panelTempOpen.Add(panel);

                        panel.MinimisePanel();
                    }
                }
            }

            return panelTempOpen;
        }

        /// <summary>
        /// Set all provided <see cref="BasePanelBehaviour"/>s visible
        /// </summary>
        public void ShowSelectedPanels(List<BasePanelBehaviour> panelsToShow)
        {
            foreach (BasePanelBehaviour item in panelsToShow)
            {
                item.ShowPanel();
            }
        }
        #endregion
    }
}
