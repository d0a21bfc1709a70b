/*
 * Drives the author menu's information panel for whichever guide object or CAD node is
 * highlighted. It fills the name, type, assembled-state, thumbnail and toggle widgets, and
 * outlines the highlighted object. It then passes the selection to every IAuthorPanelElement among
 * its children in two passes, NewObjectHighlighted and then LateNewObjectHighlighted, and rebuilds
 * the layout. Selection enters through ShowInfoForGuidesObject or ShowInfoForNode, which record
 * CurrentlyDisplayedObject and CurrentlyDisplayedNode; step unloading, deletion and Refresh clear
 * or replay that state. Outlines are tracked in _currentlyActiveOutlines alongside
 * ActiveOutlineEffects and the highlight exclusion list, while outlines hidden during manipulation
 * wait in _temporarilyDisabledOutlines.
 */
using Tallafen.Guides.AssemblyGroups;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using TMPro;
using TS_Outlines;
using UnityEngine;
using UnityEngine.UI;
using XR;
using XR.Assembly;
using XR.Keyboard;
using XR.ProductStructure;

namespace Tallafen.Guides.UI
{
    public class AuthorMenuInfoPanel : MonoBehaviour, IStepMonitor, IHandheldMenuPanel
    {
        public static AuthorMenuInfoPanel Instance { get; private set; }

        public GuidesObject CurrentlyDisplayedObject { get; private set; }
        public CADNode CurrentlyDisplayedNode { get; private set; }
        /// <summary>
        /// Resolves the assembly that owns the displayed object. An assembly yields itself, and a
        /// node or group yields its ParentAssembly. Any other type (component, shape, media and so
        /// on) or no selection gives null. UpdateName relies on this to check group-name
        /// uniqueness.
        /// </summary>
        public GuideAssembly CurrentlyDisplayedAssembly
        {
            get
            {
                if (CurrentlyDisplayedObject == null)
                {
                    return null;
                }

                switch (CurrentlyDisplayedObject.ObjectType)
                {
                    case GuideObjectType.Assembly:
                        return CurrentlyDisplayedObject.AsAssembly;
                    case GuideObjectType.AssemblyNode:
                        return CurrentlyDisplayedObject.AsAssemblyNode.ParentAssembly;
                    case GuideObjectType.AssemblyNodeGroup:
                        return CurrentlyDisplayedObject.AsGroup.ParentAssembly;
                    default:
                        return null;
                }
            }
        }
        public DeleteActionPanel DeleteActionPanel { get { return _deleteActionPanel; } }
        public GhostArea GhostArea { get { return _ghostArea; } }
        public ShapeArea ShapeArea { get { return _shapeArea; } }
        public GroupsPanel GroupsPanel { get { return _groupsPanel; } }
        public Color ManipulationVisualsColor { get { return _manipulationModeColor; } }
        /// <summary>
        /// Wraps the live list, so callers see later changes but cannot add or remove entries
        /// themselves.
        /// </summary>
        public ReadOnlyCollection<IOutlinable> CurrentlyActiveOutlines { get { return _currentlyActiveOutlines.AsReadOnly(); } }
        public bool IsActive { get { return _isActive; } }
        public AuthorMenu AuthorMenu { get { return _authorMenu; } }
        public HandheldMenuPanelButton HandheldMenuPanelButton => _handheldMenuPanelButton;

        [SerializeField] private AuthorMenuTabbedPanelManager _tabbedPanelManager;
        [SerializeField] private TransformScaler _transformScaler;
        [SerializeField] private DeleteActionPanel _deleteActionPanel;
        [SerializeField] private GuidesTransformConstraintsPanel _transformConstraintsPanel;
        [SerializeField] private GhostArea _ghostArea;
        [SerializeField] private ShapeArea _shapeArea;
        [SerializeField] private GroupsPanel _groupsPanel;
        [SerializeField] private GameObject _noObjectHighlightedPanel;
        [SerializeField] private GameObject _objectHighlightedPanel;

        [Header("Basic Information")]
        [SerializeField] private TMP_InputField _nameText;
        [SerializeField] private TextMeshProUGUI _typeText;
        [SerializeField] private Image _thumbnailImage;
        [SerializeField] private TextMeshProUGUI _assembledStateText;
        [Header("Toggles")]
        [SerializeField] private Toggle _manipulationToggle;
        [SerializeField] private Toggle _assembledStateToggle;
        [SerializeField] private SpriteSwapToggle _visibilityStateToggle;
        [SerializeField] private Toggle _hideSceneryToggle;
        [Header("Mode Visuals")]
        [SerializeField] private Color _manipulationModeColor;
        [SerializeField] private GameObject _manipulationModeVisuals;
        [SerializeField] private GameObject _scaleModeVisuals;
        [Header("VR")]
        [SerializeField] private AuthorMenu _authorMenu;
        [SerializeField] private HandheldMenuPanelButton _handheldMenuPanelButton;

        private IAuthorPanelElement[] _authorPanelElements;
        private KeyboardViewModel _keyboard;

        /// <summary>
        /// Every outlinable this panel has outlined and not yet disabled; OutlineObject adds to it
        /// and DisableOutlineOnObject removes from it.
        /// </summary>
        private List<IOutlinable> _currentlyActiveOutlines = new List<IOutlinable>();
        /// <summary>
        /// Objects whose outline was taken off when manipulation started on them, so that it can be
        /// restored when manipulation ends.
        /// </summary>
        private List<IOutlinable> _temporarilyDisabledOutlines = new List<IOutlinable>();

        private const string ASSEMBLED_TEXT = "Assembled";
        private const string DISASSEMBLED_TEXT = "Disassembled";

        private RectTransform _rectTransform;
        private bool _isActive;

        /// <summary>
        /// Registers the static Instance and caches the RectTransform that RebuildLayout forces a
        /// rebuild on.
        /// </summary>
        private void Awake()
        {
            if (Instance != null)
            {
                Destroy(this);
            }

            Instance = this;

            _rectTransform = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Elements are gathered including inactive ones, so hidden areas and selectables still
        /// receive highlight calls and can switch themselves back on. The event subscription and
        /// step monitoring are undone in OnDestroy.
        /// </summary>
        private void Start()
        {
            GuidesManipulationHandler.ManipulationStateChange += OnManipulationStateChange;

            _authorPanelElements = GetComponentsInChildren<IAuthorPanelElement>(true);

            StepTracker.Instance.StartMonitoring(this);
        }

        private void OnDestroy()
        {
            GuidesManipulationHandler.ManipulationStateChange -= OnManipulationStateChange;

            StepTracker.Instance.StopMonitoring(this);
        }

        public void LoadAStep(System.Guid stepId)
        {
        }

        /// <summary>
        /// On step unload, manipulation is ended, every outline is stripped and the panel returns
        /// to the empty state. That clears CurrentlyDisplayedObject but leaves
        /// CurrentlyDisplayedNode as it was.
        /// </summary>
        public void UnloadAStep(System.Guid stepId)
        {
            GuidesManipulationHandler.EndManipulation();

            ClearOutlineEffects();

            SetNoObjectHighlightedPanelActive();
        }

        /// <summary>
        /// Reactivating replays the current object with forceRefresh, so widgets reflect changes
        /// made while hidden. Deactivating hides both sub-panels but keeps CurrentlyDisplayedObject
        /// for the next activation.
        /// </summary>
        public void SetPanelActiveState(bool active)
        {
            if (active)
            {
                if (CurrentlyDisplayedObject)
                {
                    ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);
                }
                else
                {
                    SetNoObjectHighlightedPanelActive();
                }
            }
            else
            {
                _objectHighlightedPanel.SetActive(active);
                _noObjectHighlightedPanel.SetActive(active);
            }

            _isActive = active;
        }

        /// <summary>
        /// Entry point for selecting a guide object. The early return skips redundant work when the
        /// same object is already shown, unless it is forced. Showing an assembly whose CAD node
        /// was picked through ShowInfoForNode is not skipped, because CurrentlyDisplayedNode is
        /// then non-null and the object is not an assembly node. Reselecting the assembly therefore
        /// re-renders it without the node.
        /// </summary>
        public async void ShowInfoForGuidesObject(GuidesObject guidesObject, bool forceRefresh = false)
        {
            if (!forceRefresh && guidesObject == CurrentlyDisplayedObject && (guidesObject.IsAssemblyNode || CurrentlyDisplayedNode == null))
            {
                return;
            }

            _noObjectHighlightedPanel.SetActive(false);
            _objectHighlightedPanel.SetActive(true);

            //If node and node is in a group, show information for the group instead.
            switch (guidesObject.ObjectType)
            {
                // A grouped node redirects to its group without forceRefresh, so picking another
                // node of an already displayed group changes nothing.
                case GuideObjectType.AssemblyNode:
                    if (guidesObject.AsAssemblyNode.IsInGroup)
                    {
                        ShowInfoForGuidesObject(guidesObject.AsAssemblyNode.Group);
                        return;
                    }
                    break;

                // A ghost is never displayed itself: its parent is shown with a forced refresh and
                // the ghosts tab is opened.
                case GuideObjectType.Ghost:
                    ShowInfoForGuidesObject(guidesObject.AsGhost.Parent, true);
                    _tabbedPanelManager.ShowGhostsPanel();
                    return;
            }

            // State is set before the await, so a later call made while the thumbnail loads
            // overwrites it.
            CurrentlyDisplayedObject = guidesObject;
            CurrentlyDisplayedNode = guidesObject.IsAssemblyNode ? guidesObject.AsAssemblyNode.CADNode : null;

            await SetSprite(CurrentlyDisplayedObject);
            // After the await, a newer selection may have replaced the object or node. For
            // example, select A, then select B while A's thumbnail loads: A's continuation sees B
            // and stops, leaving B's text and outlines intact.
            if (CurrentlyDisplayedObject != guidesObject || CurrentlyDisplayedNode != (guidesObject.IsAssemblyNode ? guidesObject.AsAssemblyNode.CADNode : null))
            {
                return;
            }
            SetNameText(CurrentlyDisplayedObject);
            SetTypeText(CurrentlyDisplayedObject);
            SetAssembledStateText(CurrentlyDisplayedObject);
            SetVisibilityToggleState(CurrentlyDisplayedObject);
            SetHideSceneryToggleState(CurrentlyDisplayedObject);

            GhostArea.NewObjectHighlighted(CurrentlyDisplayedObject);
            _transformConstraintsPanel.UpdateActiveConstrainableObject(guidesObject);

            // Assembly nodes pass their CAD node so that NewObjectSelected outlines the CAD node
            // rather than the guide node.
            NewObjectSelected(guidesObject, guidesObject.IsAssemblyNode ? guidesObject.AsAssemblyNode.CADNode : null);
        }

        /// <summary>
        /// Selects a raw transform inside an assembly. The assembly becomes
        /// CurrentlyDisplayedObject and the node becomes CurrentlyDisplayedNode. If the node
        /// carries a GuidesNodeComponent, the forced guide-object path takes over and overwrites
        /// both.
        /// </summary>
        public void ShowInfoForNode(GuideAssembly assembly, Transform nodeTransform)
        {
            _noObjectHighlightedPanel.SetActive(false);
            _objectHighlightedPanel.SetActive(true);

            CADNode node = assembly.CADAssembly.GetNode(nodeTransform);

            // A node without a ComponentInstance gets one, created under the parent of the
            // assembly's top node object, and the model count is increased first.
            if (!node.Transform.GetComponent<XR.ProductionLayout.ComponentInstance>())
            {
                GuideModelsManager.Instance.IncreaseModelCount();
                XR.ProductionLayout.BaseComponentInstance.EnsureComponentInstance(node.Transform.gameObject,
                    node.Assembly.TopNodeObject.transform.parent);
            }

            CurrentlyDisplayedObject = assembly;
            CurrentlyDisplayedNode = node;

            if (node.GuidesNodeComponent != null)
            {
                ShowInfoForGuidesObject(node.GuidesNodeComponent, true);
            }
            else
            {
                // This SetSprite is not awaited, so name, type and outlines are set without
                // waiting for the thumbnail.
                SetSprite(node);
                SetNameText(node);
                SetTypeText(node);

                NewObjectSelected(assembly, node);
            }
        }

        /// <summary>
        /// Only the label and toggle change; SetIsOnWithoutNotify keeps the toggle's listeners from
        /// firing back.
        /// </summary>
        public void OnAssembledStateChange(bool isAssembled)
        {
            _assembledStateText.text = isAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;

            //Enable / disable toggle
            _assembledStateToggle.SetIsOnWithoutNotify(isAssembled);
        }

        /// <summary>
        /// With forceClear the panel falls back to the empty state; otherwise the current object is
        /// replayed with a forced refresh.
        /// </summary>
        public void Refresh(bool forceClear = false)
        {
            if (forceClear)
            {
                CurrentlyDisplayedObject = null;
            }

            if (CurrentlyDisplayedObject != null)
            {
                ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);
            }
            else
            {
                SetNoObjectHighlightedPanelActive();
            }
        }

        #region Delete Object

        /// <summary>
        /// Shows or hides the delete panel for the current object, then rebuilds the layout because
        /// the panel contents changed.
        /// </summary>
        public void SetDeleteMenuActiveState(bool active)
        {
            if (active)
            {
                _deleteActionPanel.ShowPanel(CurrentlyDisplayedObject);
            }
            else
            {
                _deleteActionPanel.HidePanel();
            }

            RebuildLayout();
        }

        /// <summary>
        /// Clears only CurrentlyDisplayedObject; CurrentlyDisplayedNode keeps its last value.
        /// </summary>
        public void SetNoObjectHighlightedPanelActive()
        {
            CurrentlyDisplayedObject = null;

            _noObjectHighlightedPanel.SetActive(true);
            _objectHighlightedPanel.SetActive(false);
        }

        /// <summary>
        /// Drops the deleted object's outline if it has one. It then resets the panel in every case
        /// except a tool activator with a linked ghost, where the panel is left as it is.
        /// </summary>
        public void ObjectDeleted(GuidesObject guidesObject)
        {
            if (_currentlyActiveOutlines.Contains(guidesObject))
            {
                DisableOutlineOnObject(guidesObject);
            }

            if (!guidesObject.IsToolActivator || guidesObject.IsToolActivator && !guidesObject.AsToolActivator.HasLinkedGhost)
            {
                SetNoObjectHighlightedPanelActive();
            }
        }

        #endregion

        /// <summary>
        /// Iterates over a copy because DisableOutlineOnObject removes entries from the list being
        /// walked.
        /// </summary>
        public void ClearOutlineEffects()
        {
            foreach (var outlinable in _currentlyActiveOutlines.ToArray())
            {
                DisableOutlineOnObject(outlinable);
            }
        }

        public void RebuildLayout()
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(_rectTransform);
        }

        #region Name Input

        /// <summary>
        /// A group is renamed through its parent assembly only if no group already has the new
        /// name. On a clash the field is reset to the old name. Other objects are renamed directly.
        /// Either way the panel and the groups panel are refreshed.
        /// </summary>
        public void UpdateName(string newName)
        {
            if (CurrentlyDisplayedObject != null)
            {
                if (CurrentlyDisplayedObject.IsGroup)
                {
                    if (!CurrentlyDisplayedAssembly.GroupExists(newName))
                    {
                        CurrentlyDisplayedObject.AsGroup.ParentAssembly.ChangeGroupName(CurrentlyDisplayedObject.Name, newName);
                    }
                    else
                    {
                        SetNameText(CurrentlyDisplayedObject);
                    }
                }
                else
                {
                    CurrentlyDisplayedObject.SetName(newName);
                }

                ShowInfoForGuidesObject(CurrentlyDisplayedObject, true);

                _groupsPanel.RefreshGroupPanel(CurrentlyDisplayedObject);
            }
        }

        /// <summary>
        /// In VR, the name is committed when the shared keyboard closes. The keyboard view model is
        /// fetched once and cached, and OnNameInputKeyboardClosed unsubscribes itself.
        /// </summary>
        public void OnNameTextClicked()
        {
            if (PlatformHandler.IsVR)
            {
                if (!_keyboard)
                {
                    _keyboard = ApplicationManager.Instance.KeyboardVM;
                }

                _keyboard.KeyboardClosed += OnNameInputKeyboardClosed;
            }
        }

        #endregion

        #region Visuals
        /// <summary>
        /// Order matters: old outlines go first, the new outline is added, every element gets the
        /// early pass, then the tab manager is told, then the late pass runs. AuthorPanelArea
        /// relies on this, because its late pass reads visibility its child selectables set in the
        /// early pass.
        /// </summary>
        private void NewObjectSelected(GuidesObject guidesObject, CADNode cadNode)
        {
            ClearOutlineEffects();

            IOutlinable toOutline = guidesObject;

            if (cadNode != null)
            {
                toOutline = cadNode;
            }

            //Outline CADNode as that will outline any connected Guide Nodes to the CADNode
            OutlineObject(toOutline);

            foreach (var element in _authorPanelElements)
            {
                element.NewObjectHighlighted(guidesObject, cadNode);
            }

            _tabbedPanelManager.OnNewObjectHighlighted(guidesObject);
            LateNewObjectSelected(guidesObject, cadNode);
        }

        /// <summary>
        /// Runs only after every element finished the early pass. The layout is rebuilt afterwards
        /// because areas may have switched themselves on or off.
        /// </summary>
        private void LateNewObjectSelected(GuidesObject guidesObject, CADNode cadNode)
        {
            foreach (var element in _authorPanelElements)
            {
                if(element.ToString() == "TreeNavigation")
                {
                    Debug.Log("");
                }
                element.LateNewObjectHighlighted(guidesObject, cadNode);
            }

            RebuildLayout();
        }

        /// <summary>
        /// Mirrors manipulation state on the toggle and visuals without raising toggle events. When
        /// manipulation starts on an outlined object, or on a node whose CAD node is outlined, that
        /// outline is removed and remembered. When manipulation stops, only remembered objects are
        /// outlined again.
        /// </summary>
        private void OnManipulationStateChange(GuidesObject guidesObject, bool isOn)
        {
            _manipulationToggle.image.color = isOn ? _manipulationModeColor : Color.white;
            _manipulationToggle.SetIsOnWithoutNotify(isOn);
            _manipulationModeVisuals.SetActive(isOn);

            if (guidesObject != null)
            {
                if (isOn)
                {
                    //If currently displayed object is outlined, disable outline as it is temporalily overlapped by the manipulation visuals
                    if (_currentlyActiveOutlines.Contains(guidesObject) || (guidesObject.IsAssemblyNode && _currentlyActiveOutlines.Contains(guidesObject.AsAssemblyNode.CADNode)))
                    {
                        _temporarilyDisabledOutlines.Add(guidesObject);
                        DisableOutlineOnObject(guidesObject);
                    }
                }
                else
                {
                    if (_temporarilyDisabledOutlines.Contains(guidesObject))
                    {
                        _temporarilyDisabledOutlines.Remove(guidesObject);
                        OutlineObject(guidesObject);
                    }
                }
            }
        }

        /// <summary>
        /// A group is never outlined itself: each member's CAD node is outlined with asGroup set,
        /// so it takes HighlightedGroupColor instead of HighlightedObjectColor. Objects whose
        /// Outline is null are skipped entirely and are not tracked.
        /// </summary>
        private void OutlineObject(IOutlinable outlinable, bool asGroup = false)
        {
            //Outline the nodes inside the group instead
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    OutlineObject(node.CADNode, true);
                }
                return;
            }

            if (outlinable.Outline != null)
            {
                ActiveOutlineEffects.Add(outlinable);
                _currentlyActiveOutlines.Add(outlinable);

                // The cast selects the CADNode overload of AddToExclusionList, since overloads are
                // chosen by static type.
                if (outlinable is CADNode)
                {
                    HighlightedObjectOutlineEffectManager.AddToExclusionList(outlinable as CADNode);
                }
                else
                {
                    HighlightedObjectOutlineEffectManager.AddToExclusionList(outlinable);
                }

                Color outlineColor = asGroup ? GuidesSettings.Instance.HighlightedGroupColor : GuidesSettings.Instance.HighlightedObjectColor;
                ActiveOutlineEffects.UpdateColour(outlinable, outlineColor);
                ActiveOutlineEffects.UpdateMode(outlinable, OutlineMode.OutlineAll);
            }
        }

        /// <summary>
        /// Groups recurse into their member nodes. List.Remove simply returns false for an object
        /// that was never tracked, so disabling an unoutlined object leaves the list unchanged.
        /// </summary>
        private void DisableOutlineOnObject(IOutlinable outlinable)
        {
            //Disable outlines on the nodes inside the group
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach (var node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    DisableOutlineOnObject(node);
                }
                return;
            }

            // As in OutlineObject, the cast routes CAD nodes to the CADNode overload.
            if (outlinable is CADNode)
            {
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(outlinable as CADNode);
            }
            else
            {
                HighlightedObjectOutlineEffectManager.RemoveFromExclusionList(outlinable);
            }

            ActiveOutlineEffects.Remove(outlinable, false);
            _currentlyActiveOutlines.Remove(outlinable);
        }
        #endregion

        #region Text Setting
        private void SetNameText(GuidesObject guidesObject)
        {
            _nameText.SetTextWithoutNotify(guidesObject.Name);
        }

        private void SetNameText(CADNode node)
        {
            _nameText.SetTextWithoutNotify(node.CADName);
        }

        /// <summary>
        /// Assembly and AssemblyNode share the label "Assembly Node", and media splits into Image
        /// or Video. Types not listed set the label to an empty string.
        /// </summary>
        private void SetTypeText(GuidesObject guidesObject)
        {
            string type = "";

            if (guidesObject.ObjectType == GuideObjectType.Component)
                type = "Component";
            else if (guidesObject.ObjectType == GuideObjectType.Assembly || guidesObject.ObjectType == GuideObjectType.AssemblyNode)
                type = "Assembly Node";
            else if (guidesObject.ObjectType == GuideObjectType.AssemblyNodeGroup)
                type = "Group";
            else if (guidesObject.ObjectType == GuideObjectType.Shape)
                type = "Shape";
            else if (guidesObject.ObjectType == GuideObjectType.ToolActivator)
                type = "Tool Activator";
            else if (guidesObject.ObjectType == GuideObjectType.MediaItem)
                type = guidesObject.AsMedia.IsImage ? "Image" : "Video";
            else if (guidesObject.ObjectType == GuideObjectType.AnimatedModel)
                type = "Animated Model";
            else if (guidesObject.ObjectType == GuideObjectType.PointCloud)
                type = "Point Cloud";

            _typeText.text = type;
        }

        /// <summary>
        /// Only nodes and groups carry a real assembled state; every other type reads "Assembled".
        /// </summary>
        private void SetAssembledStateText(GuidesObject guidesObject)
        {
            string assembeldState = ASSEMBLED_TEXT;

            switch (guidesObject.ObjectType)
            {
                case GuideObjectType.AssemblyNode:
                    assembeldState = guidesObject.AsAssemblyNode.IsAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;
                    break;
                case GuideObjectType.AssemblyNodeGroup:
                    assembeldState = guidesObject.AsGroup.IsAssembled ? ASSEMBLED_TEXT : DISASSEMBLED_TEXT;
                    break;
            }

            _assembledStateText.text = assembeldState;
        }

        /// <summary>
        /// Only animated models update this toggle; for other types it keeps whatever state it last
        /// had.
        /// </summary>
        private void SetHideSceneryToggleState(GuidesObject guidesObject)
        {
            //Update hide scenery toggle state
            if (guidesObject.ObjectType == GuideObjectType.AnimatedModel)
            {
                _hideSceneryToggle.SetIsOnWithoutNotify(GuidesManager.Instance.DataManager.GetHideScenerySettingForAnimations(guidesObject.AsAnimatedModel));
            }
        }

        private void SetVisibilityToggleState(GuidesObject guidesObject)
        {
            _visibilityStateToggle.SetToggleVisuals(guidesObject.IsCurrentlyActive);
        }

        private void SetTypeText(CADNode node)
        {
            _typeText.text = "Assembly Node";
        }
        #endregion

        #region Thumbnail 
        /// <summary>
        /// Assembly nodes load their CAD thumbnail asynchronously, while other objects use their
        /// stored Thumbnail at once. ShowInfoForGuidesObject awaits this before checking for a
        /// newer selection.
        /// </summary>
        private async Task SetSprite(GuidesObject guidesObject)
        {
            if (guidesObject.IsAssemblyNode)
            {
                _thumbnailImage.sprite = await guidesObject.AsAssemblyNode.CADNode.GetThumbnail();
            }
            else
            {
                _thumbnailImage.sprite = guidesObject.Thumbnail;
            }
        }

        private async void SetSprite(CADNode node)
        {
            _thumbnailImage.sprite = await node.GetThumbnail();
        }
        #endregion

        /// <summary>
        /// Unsubscribing first means each subscription made in OnNameTextClicked commits the field
        /// text once.
        /// </summary>
        private void OnNameInputKeyboardClosed(KeyboardViewModel keyboardVM)
        {
            _keyboard.KeyboardClosed -= OnNameInputKeyboardClosed;

            UpdateName(_nameText.text);
        }
    }
}
