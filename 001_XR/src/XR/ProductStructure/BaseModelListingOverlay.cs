/*
 * Base panel that lists loaded CAD assemblies, either one button per assembly or one button per
 * CAD file Id that groups every assembly loaded from that file, with a drill-down view showing one
 * group's buttons. Several dictionaries keyed by assembly or file Guid are kept in step, and
 * removed buttons are pooled in inactive lists for reuse. Highlight and colour requests act on a
 * whole group while the grouped listing is shown, and on one assembly otherwise. Manual requests
 * are also recorded for undo and sent over the network. Initialise must run once to subscribe to
 * host state changes; OnDestroy removes that subscription.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using XR.Assembly;
using XR.ProductionLayout;

namespace XR.ProductStructure
{
    /// <summary>
    /// Subclasses supply visibility, colour picker and manipulation box behaviour; this class owns
    /// the listing state.
    /// </summary>
    public abstract class BaseModelListingOverlay : MonoBehaviour
    {
        /// <summary>
        /// GroupedListing shows file groups, IndividualListing shows every assembly, and
        /// GroupedCollection shows the assemblies of one group after drilling in.
        /// </summary>
        protected enum DisplayType { GroupedListing, IndividualListing, GroupedCollection }

        [SerializeField] protected ProductStructurePanel _productStructurePanel;

        [Header("Header")]
        [SerializeField] private GameObject _headerTextModelListing;
        [SerializeField] private GameObject _headerTextGroupedModelListing;
        [SerializeField] private GameObject _backToGroupedModelListingButton;

        [Header("Model Listing")]
        [SerializeField] private ProductStructurePanelModelGroupButton _groupedModelButtonPrefab;
        [SerializeField] private ProductStructurePanelModelButton _modelButtonPrefab;
        [SerializeField] private GameObject _modelListingContainer;
        [SerializeField] private Transform _modelEntriesContainer;
        [SerializeField] private GameObject _groupedModelListingContainer;
        [SerializeField] private Transform _groupedModelEntriesContainer;

        protected Dictionary<CADAssembly, ProductStructurePanelModelButton> _modelButtons = new Dictionary<CADAssembly, ProductStructurePanelModelButton>();
        /// <summary>
        /// Individual buttons per file Id, used to show or hide a whole file's buttons at once.
        /// </summary>
        private readonly Dictionary<Guid, List<ProductStructurePanelModelButton>> _modelButtonsGroupedByGuid = new Dictionary<Guid, List<ProductStructurePanelModelButton>>();

        /// <summary>
        /// The assemblies per file Id that group operations iterate; a group is removed once its
        /// list becomes empty.
        /// </summary>
        private readonly Dictionary<Guid, List<CADAssembly>> _modelGroupings = new Dictionary<Guid, List<CADAssembly>>();
        private readonly Dictionary<Guid, ProductStructurePanelModelGroupButton> _modelGroupingEntries = new Dictionary<Guid, ProductStructurePanelModelGroupButton>();
        /// <summary>
        /// Pool of hidden group buttons, reused before any new one is instantiated.
        /// </summary>
        private readonly List<ProductStructurePanelModelGroupButton> _inactiveGroupingEntries = new List<ProductStructurePanelModelGroupButton>();

        /// <summary>
        /// Guid.Empty means no group is being viewed; otherwise new buttons of this file stay
        /// visible in grouped views.
        /// </summary>
        private Guid _currentViewedModelGrouping = Guid.Empty;

        private readonly List<ProductStructurePanelModelButton> _inactiveModelEntries = new List<ProductStructurePanelModelButton>();

        protected DisplayType _currentDisplayType = DisplayType.IndividualListing;

        public abstract void SetVisibility(bool visibility, bool forceShow = true);
        public abstract void ShowColourPicker(ProductStructurePanelModelButton node);
        /// <summary>
        /// Implemented by subclasses; the public overload taking a CADAssembly resolves the
        /// component instance and calls this one.
        /// </summary>
        protected abstract void ManipulationBoxEncapsulateModel(ComponentInstance componentInstance, bool isScenery);


        public int ModelButtonsCount => _modelButtons.Count;

        protected bool _isHost = true;


        private bool _initialized;

        /// <summary>
        /// The guard makes repeated calls subscribe only once, which keeps OnDestroy's single
        /// unsubscribe in balance.
        /// </summary>
        public void Initialise()
        {
            if (!_initialized)
            {
                _initialized = true;
                _productStructurePanel.OnHostStateChanged += HostStateChanged;
            }
        }

        public void ShowInfoForAssembly(CADAssembly assembly) => _productStructurePanel.ShowInfoForAssembly(assembly);

        /// <summary>
        /// Drills into one file group: only that file's individual buttons are activated, and the
        /// individual container replaces the grouped one.
        /// </summary>
        public virtual void ShowInfoForGroupedModels(CADAssembly assembly)
        {
            _currentDisplayType = DisplayType.GroupedCollection;

            var assemblyGuid = assembly.CADFile.Id;

            // Enable the models associated with the viewed group
            foreach (var modelGroupEntry in _modelButtonsGroupedByGuid)
            {
                var active = modelGroupEntry.Key == assemblyGuid;
                for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                {
                    modelGroupEntry.Value[i].gameObject.SetActive(active);
                }
            }

            _modelListingContainer.SetActive(true);
            _groupedModelListingContainer.SetActive(false);

            _currentViewedModelGrouping = assemblyGuid;
            
            SetGroupedModelHeaderState(true);
        }

        public void AddCADAssemblyEntry(CADAssembly assembly)
        {
            // The grouping must exist first, because AddModelEntry indexes
            // _modelButtonsGroupedByGuid by the file Id, and only AddModelGroupingEntry creates
            // that key.
            AddModelGroupingEntry(assembly);
            AddModelEntry(assembly);
        }

        public void RemoveCADAssemblyEntry(CADAssembly assembly)
        {
            RemoveModelEntry(assembly);
            RemoveModelGroupingEntry(assembly);
        }

        /// <summary>
        /// With the grouped listing shown, the toggle applies to the top node of every assembly
        /// from the same file, and a manual request adds one group undo action. Otherwise only this
        /// assembly's top node changes. The manual flag goes to ActiveOutlineEffects, so automatic
        /// toggles cannot clear a manually set outline.
        /// </summary>
        public void HighlightModelStateChanged(bool highlightOn, CADAssembly assembly, bool manualRequest = false)
        {
            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                var assemblyGuid = assembly.CADFile.Id;
                foreach (var modelGroupEntry in _modelGroupings)
                {
                    if (modelGroupEntry.Key != assemblyGuid) { continue; }

                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        if (highlightOn) { ActiveOutlineEffects.Add(modelGroupEntry.Value[i].TopNode, manualRequest); }
                        else { ActiveOutlineEffects.Remove(modelGroupEntry.Value[i].TopNode, manualRequest); }

                        // Each top node of the group is sent over the network separately, inside
                        // the loop.
                        if (manualRequest) { BaseProductStructureManager.Instance.NetworkOutlineStateChange(modelGroupEntry.Value[i].TopNode, highlightOn); }
                    }
                    break;
                }

                if (manualRequest)
                {
                    UndoRedo.UndoManager.Instance.Add(new UndoRedo.OutlineGroupToggleAction(assemblyGuid, highlightOn, assembly.CADFile.Name));
                    UndoRedo.UndoManager.Instance.SetState(true);
                    ApplicationManager.Instance.UndoActionListener?.OutlineGroupToggle(assemblyGuid, highlightOn, assembly.CADFile.Name);
                }
            }
            else
            {
                if (highlightOn) { ActiveOutlineEffects.Add(assembly.TopNode, manualRequest); }
                else { ActiveOutlineEffects.Remove(assembly.TopNode, manualRequest); }

                if (manualRequest)
                {
                    UndoRedo.UndoManager.Instance.Add(new UndoRedo.OutlineToggleAction(assembly.InstanceId, assembly.TopNode.NodeRefString, highlightOn, assembly.CADFile.Name));
                    UndoRedo.UndoManager.Instance.SetState(true);
                    BaseProductStructureManager.Instance.NetworkOutlineStateChange(assembly.TopNode, highlightOn);
                    ApplicationManager.Instance.UndoActionListener?.OutlineToggle(assembly.InstanceId, assembly.TopNode.NodeRefString, highlightOn, assembly.CADFile.Name);
                }
            }

        }

        /// <summary>
        /// The colour is set locally on one top node or on each top node of the group, by the same
        /// display-type rule as highlighting; nothing is sent over the network here.
        /// </summary>
        public void HighlightColourChanged(CADAssembly assembly, Color colour)
        {
            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                var assemblyGuid = assembly.CADFile.Id;
                foreach (var modelGroupEntry in _modelGroupings)
                {
                    if (modelGroupEntry.Key != assemblyGuid) { continue; }

                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        modelGroupEntry.Value[i].TopNode.SetOutlineEffectColour(colour, true);
                    }

                    break;
                }
            }
            else
            {
                assembly.TopNode.SetOutlineEffectColour(colour, true);
            }
        }

        /// <summary>
        /// Returns the stored list itself rather than a copy, or null when no assembly from that
        /// file is listed.
        /// </summary>
        public List<CADAssembly> GetGroupedAssemblies(Guid assemblyGuid)
        {
            foreach (var modelGroupEntry in _modelGroupings)
            {
                if (modelGroupEntry.Key != assemblyGuid) { continue; }
                return modelGroupEntry.Value;
            }

            return null;
        }
        
        /// <summary>
        /// Only sends the colour over the network, for the same node or nodes
        /// HighlightColourChanged would colour.
        /// </summary>
        public void NetworkColourChanged(CADAssembly assembly, Color colour)
        {
            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                var assemblyGuid = assembly.CADFile.Id;
                foreach (var modelGroupEntry in _modelGroupings)
                {
                    if (modelGroupEntry.Key != assemblyGuid) { continue; }

                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        BaseProductStructureManager.Instance.NetworkOutlineColourChange(modelGroupEntry.Value[i].TopNode, colour);
                    }

                    break;
                }
            }
            else
            {
                BaseProductStructureManager.Instance.NetworkOutlineColourChange(assembly.TopNode, colour);
            }
        }

        /// <summary>
        /// Switching grouping on hides every individual button along with its container. Switching
        /// it off clears the viewed group and reactivates every individual button.
        /// </summary>
        public virtual void OnGroupModelsChanged(bool active)
        {
            if (active)
            {
                _currentDisplayType = DisplayType.GroupedListing;

                _modelListingContainer.SetActive(false);
                foreach (var modelGroupEntry in _modelButtonsGroupedByGuid)
                {
                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        modelGroupEntry.Value[i].gameObject.SetActive(false);
                    }
                }

                _groupedModelListingContainer.SetActive(true);
            }
            else
            {
                _currentViewedModelGrouping = Guid.Empty;
                
                _currentDisplayType = DisplayType.IndividualListing;

                _groupedModelListingContainer.SetActive(false);
                foreach (var modelGroupEntry in _modelButtonsGroupedByGuid)
                {
                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        modelGroupEntry.Value[i].gameObject.SetActive(true);
                    }
                }

                _modelListingContainer.SetActive(true);
            }

            SetGroupedModelHeaderState(false);
        }

        /// <summary>
        /// Returns from a drilled-in group to the grouped listing; _currentViewedModelGrouping
        /// keeps its value, so AddModelEntry still leaves that file's new buttons active.
        /// </summary>
        public virtual void OnShowGroupedModelsButtonPressed()
        {
            _currentDisplayType = DisplayType.GroupedListing;

            _modelListingContainer.SetActive(false);
            _groupedModelListingContainer.SetActive(true);
            
            SetGroupedModelHeaderState(false);
        }

        public bool GetHighlightState(CADAssembly assembly)
        {
            bool highlight;

            // In the grouped listing, the group counts as highlighted only if every top node is.
            // The flag starts true, so an empty group or an unmatched file Id also gives true.
            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                var allHighlighted = true;
                var assemblyGuid = assembly.CADFile.Id;
                foreach (var modelGroupEntry in _modelGroupings)
                {
                    if (modelGroupEntry.Key != assemblyGuid) { continue; }

                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        if (!modelGroupEntry.Value[i].TopNode.IsHighlighted)
                        {
                            allHighlighted = false;
                            break;
                        }
                    }
                    break;
                }

                highlight = allHighlighted;
            }
            else { highlight = assembly.TopNode.IsHighlighted; }

            return highlight;
        }
        
        public Color GetHighlightColour(CADAssembly assembly)
        {
            Color colour;

            // The first top node's colour is the reference; any mismatch returns white. Red, red
            // gives red; red, blue gives white. An empty group keeps the initial white.
            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                var allFullyHighlighted = true;
                var highlightColour = Color.white;
                var assemblyGuid = assembly.CADFile.Id;
                foreach (var modelGroupEntry in _modelGroupings)
                {
                    if (modelGroupEntry.Key != assemblyGuid) { continue; }

                    for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                    {
                        if (i == 0) { highlightColour = modelGroupEntry.Value[i].TopNode.GetOutlineEffectColour(false); }
                        else if (modelGroupEntry.Value[i].TopNode.GetOutlineEffectColour(false) != highlightColour)
                        {
                            allFullyHighlighted = false;
                            break;
                        }
                    }
                    break;
                }

                if (allFullyHighlighted) { colour = highlightColour; }
                else { colour = Color.white; }
            }
            else { colour = assembly.TopNode.GetOutlineEffectColour(false); }

            return colour;
        }

        public void ManipulationBoxEncapsulateModel(CADAssembly assembly)
        {
            var cadParentTransform = assembly.TopNodeObject.transform.parent;
            // Unity's implicit bool conversion makes isScenery true when the parent has a
            // SceneryAssembly component.
            var isScenery = cadParentTransform.GetComponent<SceneryAssembly>();
            ComponentInstance cadComponentInstance;


            if (isScenery)
            {
                // Scenery parents get a component instance ensured by BaseComponentInstance, while
                // other parents must already carry one.
                cadComponentInstance = BaseComponentInstance.EnsureComponentInstance(assembly.TopNodeObject, cadParentTransform);
            }
            else
            {
                cadComponentInstance = cadParentTransform.GetComponent<ComponentInstance>();
            }

             ManipulationBoxEncapsulateModel(cadComponentInstance, isScenery);
        }

        public virtual void HostStateChanged(bool isHost)
        {
            // The flag is stored so that buttons created or reused later are given the same host
            // state.
            _isHost = isHost;
            foreach(var modelButton in _modelButtons)
            {
                modelButton.Value.HostStateChanged(isHost);
            }

            foreach (var modelGroupingButton in _modelGroupingEntries)
            {
                modelGroupingButton.Value.HostStateChanged(isHost);
            }
        }
        public void ClearOutlineColours()
        {
            // Covers every listed assembly whatever the display type, since each one belongs to
            // exactly one grouping list.
            foreach (var modelGroupEntry in _modelGroupings)
            {
                for (var i = 0; i < modelGroupEntry.Value.Count; i++)
                {
                    modelGroupEntry.Value[i].TopNode.ClearOutlineEffectColours();
                }
            }
        }

        private void AddModelGroupingEntry(CADAssembly assembly)
        {
            var assemblyGuid = assembly.CADFile.Id;
            // One group button and one per-file button list are created per file Id, the first
            // time an assembly from that file arrives.
            var createNewGrouping = !_modelGroupings.ContainsKey(assemblyGuid);

            if (createNewGrouping)
            {
                _modelGroupings.Add(assemblyGuid, new List<CADAssembly>());
                _modelButtonsGroupedByGuid.Add(assemblyGuid, new List<ProductStructurePanelModelButton>());
            }


            _modelGroupings[assemblyGuid].Add(assembly);

            var initialisedEntry = true;
            ProductStructurePanelModelGroupButton newEntryButton;
            if (createNewGrouping)
            {
                if (_inactiveGroupingEntries.Count > 0)
                {
                    newEntryButton = _inactiveGroupingEntries[0];
                    _inactiveGroupingEntries.RemoveAt(0);
                    // A reused button is moved to the end of the container so it is listed after
                    // the existing entries.
                    newEntryButton.transform.SetAsLastSibling();
                    newEntryButton.gameObject.SetActive(true);
                }
                else
                {
                    newEntryButton = Instantiate(_groupedModelButtonPrefab, _groupedModelEntriesContainer);
                    newEntryButton.InitialiseButton(this as ModelListingOverlay, _modelGroupings[assemblyGuid]);
                    // A freshly instantiated button already received the list through
                    // InitialiseButton, so the UpdateButton call below is skipped. Reused and
                    // existing buttons are refreshed with the current list; a second assembly from
                    // file X refreshes X's button with a two-item list.
                    initialisedEntry = false;
                }

                _modelGroupingEntries.Add(assemblyGuid, newEntryButton);

                newEntryButton.HostStateChanged(_isHost);
            }
            else { newEntryButton = _modelGroupingEntries[assemblyGuid]; }

            if (initialisedEntry) { newEntryButton.UpdateButton(_modelGroupings[assemblyGuid]); }
        }

        protected void RemoveModelGroupingEntry(CADAssembly assembly)
        {
            var assemblyGuid = assembly.CADFile.Id;
            _modelGroupings[assemblyGuid]?.Remove(assembly);
            // When the last assembly of a file goes, the group button is hidden and pooled and
            // both per-file maps drop the key. Otherwise the button is refreshed with the
            // remaining list.
            if (_modelGroupings[assemblyGuid].Count == 0)
            {
                _modelGroupings.Remove(assemblyGuid);
                _modelButtonsGroupedByGuid.Remove(assemblyGuid);
                if (_modelGroupingEntries.ContainsKey(assemblyGuid))
                {
                    var entry = _modelGroupingEntries[assemblyGuid];
                    entry.gameObject.SetActive(false);
                    _inactiveGroupingEntries.Add(entry);
                    _modelGroupingEntries.Remove(assemblyGuid);
                }
            }
            else
            {
                _modelGroupingEntries[assemblyGuid].UpdateButton(_modelGroupings[assemblyGuid]);
            }
        }

        private void AddModelEntry(CADAssembly assembly)
        {
            ProductStructurePanelModelButton newEntryButton;
            if (_inactiveModelEntries.Count > 0)
            {
                newEntryButton = _inactiveModelEntries[0];
                _inactiveModelEntries.RemoveAt(0);
                newEntryButton.transform.SetAsLastSibling();
                newEntryButton.gameObject.SetActive(true);
                // A pooled button is re-pointed at the new assembly; a new one is bound through
                // InitialiseButton instead.
                newEntryButton.UpdateButton(assembly);
            }
            else
            {
                newEntryButton = Instantiate(_modelButtonPrefab, _modelEntriesContainer);
                newEntryButton.InitialiseButton(this as ModelListingOverlay, assembly);
            }

            // Dictionary.Add throws if the same assembly is added twice without being removed
            // first.
            _modelButtons.Add(assembly, newEntryButton);
            newEntryButton.HostStateChanged(_isHost);


            var assemblyGuid = assembly.CADFile.Id;
            _modelButtonsGroupedByGuid[assemblyGuid].Add(newEntryButton);

            // While a grouped view is shown, new buttons stay hidden unless they belong to
            // the file being viewed.
            if (_currentDisplayType != DisplayType.IndividualListing && _currentViewedModelGrouping != assemblyGuid) { newEntryButton.gameObject.SetActive(false); }
        }

        /// <summary>
        /// Runs before RemoveModelGroupingEntry in RemoveCADAssemblyEntry. The button is also
        /// taken out of its per-file list.
        /// </summary>
        protected void RemoveModelEntry(CADAssembly assembly)
        {
            if (_modelButtons.ContainsKey(assembly))
            {
                var oldButton = _modelButtons[assembly];
                oldButton.gameObject.SetActive(false);
                // The button is also taken out of its file's list, so later show/hide passes over
                // that list skip the pooled button.
                if (_modelButtonsGroupedByGuid.TryGetValue(assembly.CADFile.Id, out var groupedButtons)) { groupedButtons.Remove(oldButton); }
                _inactiveModelEntries.Add(oldButton);
                _modelButtons.Remove(assembly);
            }
        }

        /// <summary>
        /// The back button follows state. In the grouped listing, state true shows the individual
        /// header and false shows the grouped header; in the other two display types the individual
        /// header is always shown.
        /// </summary>
        protected void SetGroupedModelHeaderState(bool state)
        {
            _backToGroupedModelListingButton.SetActive(state);

            if (_currentDisplayType == DisplayType.GroupedListing)
            {
                _headerTextModelListing.SetActive(state);
                _headerTextGroupedModelListing.SetActive(!state);
            }
            else
            {
                _headerTextModelListing.SetActive(true);
                _headerTextGroupedModelListing.SetActive(false);
            }
        }

        /// <summary>
        /// Empty hook that subclasses override to react when colour picker control changes.
        /// </summary>
        protected virtual void SetColourPickerControl(bool inControl) { }

        
        private void OnDestroy()
        {
            // Only unsubscribes when Initialise subscribed, so a panel that was never initialised
            // is not touched.
            if (_initialized)
            {
                _productStructurePanel.OnHostStateChanged -= HostStateChanged;
            }
        }
    }
}
