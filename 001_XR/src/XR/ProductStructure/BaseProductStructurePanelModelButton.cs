/*
 * Drives one row in the model listing: it shows an assembly's thumbnail and name, mirrors that
 * assembly's outline state and colour, and shows and changes its layout lock state. UI events are
 * passed to the owning ModelListingOverlay, which holds highlight state and colour, and the row
 * reads them back through UpdateHighlightState. InitialiseButton must run first, since almost
 * every other method uses Panel and Assembly. The outline subscription follows the assembly, but
 * the lock subscription only exists while the object is enabled, so OnEnable reads both states
 * again.
 */
using System;
using TMPro;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.UI;
using XR.UndoRedo;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace XR.ProductStructure
{
    public abstract class BaseProductStructurePanelModelButton : MonoBehaviour
    {
        #region INSPECTOR FIELDS

        [SerializeField]
        private Image _image = null;
        [SerializeField]
        private TMP_Text _nameText = null;

        [Header("Outline Toggle")]
        [SerializeField]
        private BaseTSButton _outlineToggle = null;
        [SerializeField]
        private Image _colourIndicator = null;
        #endregion

        #region PROPERTIES

        public ModelListingOverlay Panel { get; private set; } = null;
        public CADAssembly Assembly { get; private set; } = null;

        #endregion

        #region HOST STATE UI
        [Header("Host State UI")]
        [SerializeField] private CanvasGroup _hostControlsCanvasGroup = null;

        protected bool _isHost = true;
        #endregion

        /// <summary>
        /// Tracks whether UpdateHighlightState is attached to the current assembly's top node, so
        /// that a rebind can detach it from the previous node first.
        /// </summary>
        private bool _outlineStateBound = false;

        #region PUBLIC FUNCTIONS
        public void InitialiseButton(ModelListingOverlay panel, CADAssembly assembly)
        {
            SetPanelReference(panel);
            UpdateButton(assembly);
        }


        public void UpdateButton(CADAssembly assembly)
        {
            // Rows are reused for other assemblies. Detaching from the old top node stops outline
            // changes on that assembly from repainting this row.
            if (_outlineStateBound && Assembly != null)
            {
                Assembly.TopNode.OnOutlineStateChanged -= UpdateHighlightState;
                _outlineStateBound = false;
            }
            Assembly = assembly;
            _image.sprite = assembly.Thumbnail;
            _nameText.text = assembly.CADFile.Name;

            // Subscribing and then refreshing once means the row starts in sync and stays in sync
            // while it is bound.
            Assembly.TopNode.OnOutlineStateChanged += UpdateHighlightState;
            _outlineStateBound = true;
            UpdateHighlightState();
            UpdateLockToggle();
        }

        public void SetPanelReference(ModelListingOverlay panel)
        {
            Panel = panel;
        }

        /// <summary>
        /// The panel is told the outline state is off for this assembly before its info is shown.
        /// </summary>
        public virtual void OnButtonPressed()
        {
            Panel.HighlightModelStateChanged(false, Assembly, false);
            Panel.ShowInfoForAssembly(Assembly);
        }

        public void OnOutlineToggled(bool showOutline)
        {
            Panel.HighlightModelStateChanged(showOutline, Assembly, true);

            UpdateHighlightState();
        }

        /// <summary>
        /// Forces the outline toggle on before applying the colour, so picking a colour also marks
        /// the outline as shown in the row.
        /// </summary>
        public void SetOutlineEffectColour(Color colour)
        {
            _outlineToggle.isOn = true;
            Panel.HighlightColourChanged(Assembly, colour);
            SetIndicatorColour(colour);
        }

        public void OnEditColourButtonPressed()
        {
            Panel.ShowColourPicker(this as ProductStructurePanelModelButton);
        }

        #region LOCKED STATE

        public void HostStateChanged(bool isHost)
        {
            _isHost = isHost;
            SetCanvasGroupHostState(_hostControlsCanvasGroup, isHost);
        }

        public virtual void OnLockToggleValueChanged(bool isOn)
        {
            // A client that is not the host ignores the change, so only the host issues lock and
            // unlock calls to LayoutBehaviour.
            if (!_isHost)
            {
                return;
            }
            int instanceId = Assembly.InstanceId;
            LayoutBehaviour layoutBehaviour = LayoutBehaviour.Instance;
            if (isOn)
            {
                layoutBehaviour.ComponentLocked(instanceId);
            }
            else
            {
                layoutBehaviour.ComponentUnlocked(instanceId);
            }
        }

        #endregion

        #region MANIPULATION BOX

        public void OnManipulationBoxButtonPressed()
        {
            Panel.ManipulationBoxEncapsulateModel(Assembly);
        }

        #endregion

        #endregion

        #region PROTECTED FUNCTIONS

        /// <summary>
        /// The panel holds the highlight state and colour. SetIsOnWithoutNotify updates the toggle
        /// without running OnOutlineToggled again.
        /// </summary>
        protected void UpdateHighlightState()
        {
            bool highlighted = Panel.GetHighlightState(Assembly);
            _outlineToggle.SetIsOnWithoutNotify(highlighted);
            SetIndicatorColour(Panel.GetHighlightColour(Assembly));
        }

        protected virtual void SetCanvasGroupHostState(CanvasGroup canvasGroup, bool isHost)
        {
            canvasGroup.interactable = isHost;
            canvasGroup.blocksRaycasts = isHost;
        }

        /// <summary>
        /// LayoutBehaviour raises this for every component, and only events for this row's own
        /// instance trigger a refresh.
        /// </summary>
        protected virtual void LockStatusToggled(int instanceId, bool isLocked)
        {
            if (instanceId == Assembly.InstanceId)
            {
                UpdateLockToggle();
            }
        }

        protected abstract void SetLockToggleOff();
        protected abstract void SetLockToggle(bool isLocked);

        /// <summary>
        /// Scenery instances are checked first and always force the toggle off, whatever their
        /// layout data says. When the instance has no layout data, the toggle keeps its current
        /// state, and without a ComponentManager nothing changes.
        /// </summary>
        protected virtual void UpdateLockToggle()
        {
            ComponentManager componentManager = ComponentManager.Instance;
            if (componentManager != null)
            {
                LayoutComponent componentData = componentManager.GetLayoutDataById(Assembly.InstanceId);

                if (componentManager.HasSceneryInstance(Assembly.InstanceId))
                {
                    SetLockToggleOff();
                    return;
                }
                if (componentData != null)
                {
                    bool locked = componentData.Type == ComponentType.Locked;
                    SetLockToggle(locked);
                }
            }
        }

        private void SetIndicatorColour(Color colour)
        {
            _colourIndicator.color = colour;
        }

        #endregion

        #region MONOBEHAVIOUR FUNCTIONS

        /// <summary>
        /// Lock events are only received while the row is enabled, so state is read again here to
        /// catch changes made while it was inactive. The refresh is skipped until an assembly is
        /// assigned.
        /// </summary>
        private void OnEnable()
        {
            if (Assembly != null)
            {
                UpdateHighlightState();
                UpdateLockToggle();
            }
            if (LayoutBehaviour.Instance != null)
            {
                LayoutBehaviour.Instance.OnComponentLockedStateChanged += LockStatusToggled;
            }
        }

        private void OnDisable()
        {
            if (LayoutBehaviour.Instance != null)
            {
                LayoutBehaviour.Instance.OnComponentLockedStateChanged -= LockStatusToggled;
            }
        }
        #endregion
    }
}
