/*
 * Extends the model row so that it stands for a group of assemblies, showing the group's size and
 * a three-state lock toggle that sums up how many members are locked. The first assembly drives
 * the inherited thumbnail, name and outline handling, while lock handling covers every member.
 * UpdateLockToggle recounts locked and scenery members into _lockedIds and
 * _numberOfSceneryComponents. OnLockToggleValueChanged uses those counts to decide what a press
 * does, so they must be current before the next press.
 */
using System.Collections.Generic;
using XR.Assembly;
using XR.ProductionLayout;
using XR.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.ProductStructure
{
    public class BaseProductStructurePanelModelGroupButton : ProductStructurePanelModelButton
    {
        #region INSPECTOR FIELDS
        [Header("Grouped UI Elements")]
        [SerializeField]
        private TMP_Text _groupCount = null;
        [SerializeField]
        private GameObject _groupCountContainer = null;
        [SerializeField]
        private ThreeStateToggleHandler _threeStateLockToggle = null;

        #endregion

        #region FIELDS
        protected List<CADAssembly> _assemblyGroup = null;
        /// <summary>
        /// Holds the ids of members whose layout data is marked Locked and is rebuilt by each
        /// UpdateLockToggle. InitialiseButton creates it, so it must run before any lock refresh.
        /// </summary>
        private List<int> _lockedIds = null;

        /// <summary>
        /// Counts members that are scenery instances, which cannot be locked. "All locked"
        /// therefore means the group count minus this number.
        /// </summary>
        protected int _numberOfSceneryComponents = 0;
        protected ComponentManager _compManager = null;
        #endregion

        #region PUBLIC FUNCTIONS

        #region INITIALISATION

        public void InitialiseButton(ModelListingOverlay panel, List<CADAssembly> assemblyGroup)
        {
            _lockedIds = new List<int>();
            SetPanelReference(panel);
            UpdateButton(assemblyGroup);
        }


        public virtual void UpdateButton(List<CADAssembly> assemblyGroup)
        {
            // _assemblyGroup is set before the base UpdateButton because that call runs the
            // overridden UpdateLockToggle, which loops over the group. The list needs at least one
            // element, since index 0 is read.
            _assemblyGroup = assemblyGroup;
            UpdateButton(assemblyGroup[0]);

            _groupCountContainer.SetActive(true);
            _groupCount.text = assemblyGroup.Count.ToString();

            if (_compManager == null)
            {
                _compManager = ComponentManager.Instance;
            }
        }

        #endregion

        #region BUTTON METHODS

        #region UI BUTTONS        

        public override void OnButtonPressed()
        {
            Panel.HighlightModelStateChanged(false, Assembly, false);
            Panel.ShowInfoForGroupedModels(Assembly);
        }

        #endregion

        #region LOCKED STATE

        public override void OnLockToggleValueChanged(bool isOn)
        {
            LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;

            List<int> componentList = new List<int>();
            bool locked = true;

            // When no member is locked, a press locks every member that is not scenery.
            if (_lockedIds.Count == 0)
            {
                foreach (CADAssembly assembly in _assemblyGroup)
                {
                    if (!_compManager.HasSceneryInstance(assembly.InstanceId))
                    {
                        componentList.Add(assembly.InstanceId);
                    }
                }
            }
            else if (_lockedIds.Count == _assemblyGroup.Count - _numberOfSceneryComponents)
            {
                // When every lockable member is locked, a press unlocks them all. For example,
                // with 5 members of which 1 is scenery and 4 are locked, 4 equals 5 - 1, so all 4
                // are unlocked.
                foreach (CADAssembly assembly in _assemblyGroup)
                {
                    if (!_compManager.HasSceneryInstance(assembly.InstanceId))
                    {
                        componentList.Add(assembly.InstanceId);
                    }
                }
                locked = false;
            }
            else
            {
                // When the group is partly locked, a press locks only the remaining members that
                // are not scenery, so pressing from the mixed state ends fully locked.
                foreach (CADAssembly assembly in _assemblyGroup)
                {
                    if (!_lockedIds.Contains(assembly.InstanceId) && !_compManager.HasSceneryInstance(assembly.InstanceId))
                    {
                        componentList.Add(assembly.InstanceId);
                    }
                }
            }

            foreach (int instanceId in componentList)
            {
                if (locked)
                {
                    layoutBehaviour.ComponentLocked(instanceId);
                }
                else
                {
                    layoutBehaviour.ComponentUnlocked(instanceId);
                }
            }
        }
        #endregion
        #endregion
        #endregion

        #region PROTECTED FUNCTIONS

        /// <summary>
        /// Refreshes when the changed instance belongs to any member of the group, not only the
        /// first.
        /// </summary>
        protected override void LockStatusToggled(int instanceId, bool isLocked)
        {
            bool containsAssembly = false;
            foreach (CADAssembly assembly in _assemblyGroup)
            {
                if (instanceId == assembly.InstanceId)
                {
                    containsAssembly = true;
                    break;
                }
            }
            if (containsAssembly == true)
            {
                UpdateLockToggle();
            }
        }

        protected override void UpdateLockToggle()
        {
            if (_compManager == null)
            {
                _compManager = ComponentManager.Instance;
            }
            if (_compManager != null)
            {
                _lockedIds.Clear();
                _numberOfSceneryComponents = 0;

                foreach (CADAssembly assembly in _assemblyGroup)
                {
                    int id = assembly.InstanceId;
                    LayoutComponent componentData = _compManager.GetLayoutDataById(id);
                    if (componentData != null && componentData.Type == ComponentType.Locked)
                    {
                        _lockedIds.Add(id);
                    }
                    if (_compManager.HasSceneryInstance(id))
                    {
                        _numberOfSceneryComponents++;
                    }
                }

                // A group made only of scenery has nothing to lock, so the toggle is shown off and
                // disabled.
                if(_numberOfSceneryComponents == _assemblyGroup.Count)
                {
                    _lockToggle.SetIsOnWithoutNotify(false);
                    _lockToggle.interactable = false;
                    return;
                }

                // State 0 means none are locked, 2 means all lockable members are locked, and 1 is
                // a mix. With 4 members, 1 of them scenery, and 2 locked: 2 is neither 0 nor 4 - 1
                // = 3, so the state is 1.
                int state = _lockedIds.Count == 0 ? 0 : _lockedIds.Count == _assemblyGroup.Count - _numberOfSceneryComponents ? 2 : 1;
                _threeStateLockToggle.SetToggleVisuals(state);
                // Only the host can press the toggle.
                _lockToggle.interactable = _isHost;
            }
        }

        #endregion

    }
}
