/*
 * Keeps a record of the original materials on CAD model parts so that a user tap, an undo step or
 * a networked message can repaint parts and later restore them. AddModelReferences indexes the
 * CAD-layer children of each mesh node by material, by transform and by a path string made of the
 * node's InstanceName followed by the child's name. A selection method turns a part and a
 * selection mode into a list of renderers. SwapMaterial and ResetMaterial then act on that list,
 * so a selection call must always come first. Path-based requests that arrive before the model is
 * indexed are queued and replayed in order by a coroutine. When the manager is active and
 * presenting, each change is also sent to the action listener, and changes the user made are
 * recorded with the undo manager.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Solrelia.Minimap;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UndoRedo;
using XR.Utility;

namespace XR.SwapMaterial
{
    /// <summary>
    /// Subclasses supply the gazed-at object and the tooltip display. The selection fields below
    /// are shared by the tap path, the path-string path and the delayed queue, so these paths
    /// overwrite each other's selection.
    /// </summary>
    public abstract class BaseSwapMaterialManager : SwapManagerBase, ISwapMaterialActionHandler
    {
        /// <summary>
        /// Supplies the current paintbrush material and selection mode for taps and tooltips, and
        /// receives the restored material after ResetMaterial.
        /// </summary>
        [SerializeField]
        protected SwapMaterialsViewModel _materialSwapVM;

        /// <summary>
        /// Optional. Only UpdateSwapMode uses it, to turn its save status on or off.
        /// </summary>
        [SerializeField]
        private MaterialCreationBase _materialCreationBehaviour;
        /// <summary>
        /// Optional. Every use is null-checked; it applies configuration indexes, is cleared by
        /// ResetMaterialPanel and receives the configurations loaded by MonitorLoad.
        /// </summary>
        [SerializeField]
        private CustomConfigurationBehaviour _customConfigurationBehaviour;

        /// <summary>
        /// InterpretMaterial copies this base when a parsed colour has an alpha of exactly 1.
        /// </summary>
        [Header("Material References")]
        [SerializeField]
        private Material _opaqueMaterial;

        /// <summary>
        /// InterpretMaterial copies this base for every alpha other than exactly 1.
        /// </summary>
        [SerializeField]
        private Material _transparentMaterial;

        /// <summary>
        /// Used when a tap lands on a mesh node rather than a renderer, and by the Selected and
        /// Siblings tooltip checks.
        /// </summary>
        protected abstract GameObject CurrentFocus { get; }

        protected abstract void ShowTooltip(string tip);

        protected abstract void HideTooltip();

        /// <summary>
        /// Awake sets this with an `as` cast, so it stays null when the concrete object is a
        /// different subclass. OnDestroy clears it only while it still points at this object.
        /// </summary>
        public static SwapMaterialManager Instance { get; private set; }

        public Material GetOpaqueMaterial => _opaqueMaterial;
        public Material GetTransparentMaterial => _transparentMaterial;

        /// <summary>
        /// Set by the first AddModelReferences call made while no parts are indexed, and by
        /// ManageMaterialConfigurationExperiences.
        /// </summary>
        public Guid GetModelID => _modelId;

        /// <summary>
        /// True when the last selection left at least one renderer to act on.
        /// </summary>
        public bool IsCurrentlySelecting => _currentSelectedRenderers.Count != 0;

        /// <summary>
        /// Needs both an empty delay queue and a prior call to ProcessedLateJoinState.
        /// ResetMaterialPanel can clear the second condition again.
        /// </summary>
        public bool NetworkedLateJoinProcessed => _delayedMaterialSwapCommands.Count == 0 && _lateJoinStateProcessed;

        /// <summary>
        /// Maps each shared material to the renderers that use it. Default-mode selection copies
        /// the list for the selected part's first material. A renderer that holds the same material
        /// in two slots appears twice in that list.
        /// </summary>
        private readonly Dictionary<Material, List<Renderer>> _renderers = new();
        /// <summary>
        /// Maps each CAD-layer part transform to its distinct original materials, in the order they
        /// first appear. ResetMaterial restores index 0 and ResetAllMaterials restores the whole
        /// list. Selected and Siblings modes accept only parts with exactly one entry.
        /// </summary>
        private readonly Dictionary<Transform, List<Material>> _materialsDictionary = new();
        /// <summary>
        /// Maps a path string (node InstanceName followed by child name) to the part transform.
        /// Only the first part that produces a given path is stored.
        /// </summary>
        private readonly Dictionary<string, Transform> _referenceDictionary = new();
        /// <summary>
        /// Inverse of _referenceDictionary. ResetAllMaterials uses it to name each part in the undo
        /// data.
        /// </summary>
        private readonly Dictionary<Transform, string> _transformReferenceDictionary = new();
        /// <summary>
        /// Keyed by mesh node transform. Each entry is linked into its parent node's
        /// ChildMeshNodeProperties so that sibling selection can reach the whole parent node.
        /// </summary>
        private readonly Dictionary<Transform, MeshNodeProperties> _meshNodeProperties = new();
        /// <summary>
        /// Not readonly because Default and Siblings selection replace the list instead of
        /// refilling it.
        /// </summary>
        private List<Renderer> _currentSelectedRenderers = new();
        /// <summary>
        /// The parent mesh node of the selected part. SwapMaterial and ResetMaterial look for a
        /// ComponentInstance above it to pick the change bucket.
        /// </summary>
        private Transform _activeMaterialTransform;
        /// <summary>
        /// Only UpdateSelectionUnderstanding writes this. SwapMaterial compares it with the current
        /// value to spot a repeated swap.
        /// </summary>
        private Transform _previousActiveMaterialTransform;
        private int _cadModelLayer;

        /// <summary>
        /// The part itself, as opposed to its node. ResetMaterial reads its original material back
        /// into the view model.
        /// </summary>
        private Transform _selectedMaterialTransform;
        private Transform _previousSelectedMaterialTransform;

        /// <summary>
        /// MaterialSelectionMode stored as an int. It is passed to the undo entry and to the
        /// listener.
        /// </summary>
        private int _selectionModeUsed;
        private int _previousSelectionModeUsed;

        /// <summary>
        /// Renderers that have been swapped and not reset since. GetChangedRenderers returns this
        /// same list, not a copy.
        /// </summary>
        private readonly List<Renderer> _changedRenderers = new();
        /// <summary>
        /// Component instance ID mapped to (renderer, path string). A part with no
        /// ComponentInstance above it is stored under -1. Each renderer keeps the first path
        /// recorded for it until it is reset.
        /// </summary>
        private readonly Dictionary<int, Dictionary<Renderer, string>> _componentChangedRendererEntries = new();
        /// <summary>
        /// Set by ResetAllMaterials so that the next SwapMaterial is not skipped as a repeat of the
        /// swap made before the reset.
        /// </summary>
        private bool _hasResetAllMaterials;

        /// <summary>
        /// A struct that holds references to lists. The copy stored in a parent's
        /// ChildMeshNodeProperties shares the same Renderers, Materials and child lists as the
        /// dictionary entry.
        /// </summary>
        private struct MeshNodeProperties
        {
            public List<MeshNodeProperties> ChildMeshNodeProperties;
            public List<Renderer> Renderers;
            public List<Material> Materials;

            /// <summary>
            /// Returns a new list each call. A node with direct renderers returns only those; a
            /// node with none gathers from each child recursively. For example, a node with no
            /// renderers and two child nodes holding 2 and 3 renderers returns 5.
            /// </summary>
            public readonly List<Renderer> GetRenderers()
            {
                var result = new List<Renderer>();

                if (Renderers.Count > 0)
                {
                    result.AddRange(Renderers);
                }
                else
                {
                    foreach (var child in ChildMeshNodeProperties)
                    {
                        result.AddRange(child.GetRenderers());
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// Path of the part last selected. It is sent in undo entries and listener messages; the
        /// string path stores it even when the part is unknown.
        /// </summary>
        private string _currentSelectedPartName = string.Empty;
        /// <summary>
        /// Filled only when a tap changes both the selected part and the selection mode. It maps
        /// each renderer to its material at that moment.
        /// </summary>
        private readonly Dictionary<Renderer, Material> _currentSelectedSelectionState = new();
        /// <summary>
        /// Feeds the repeat check in SwapMaterial. ResetMaterial nulls it.
        /// </summary>
        private Material _previousMaterial;
        private System.Guid _modelId;

        /// <summary>
        /// Assigned by SetActiveState. Outgoing notifications are sent only while this is non-null
        /// and _isPresenter is true.
        /// </summary>
        private ISwapMaterialActionListener _actionListener;

        /// <summary>
        /// Which fields count depends on SwapMaterialType. Resets use Part and SelectionMode,
        /// changes also use AdditionalProperties in the InterpretMaterial format, and configuration
        /// changes use only CustomIndex.
        /// </summary>
        private struct MaterialSwapCommand
        {
            public SwapMaterialType SwapMaterialType;
            public string Part;
            public MaterialSelectionMode SelectionMode;
            public int CustomIndex;
            public string AdditionalProperties;
        }

        /// <summary>
        /// First in, first out. While any command is waiting, new path-based requests are appended
        /// here instead of running at once, which keeps them in arrival order.
        /// </summary>
        private readonly List<MaterialSwapCommand> _delayedMaterialSwapCommands = new();
        /// <summary>
        /// Prevents a second ProcessDelayedRequests coroutine from starting while one is draining
        /// the queue.
        /// </summary>
        private bool _isProcessingRequests;

        /// <summary>
        /// Kept in a field so MonitorLoad can read the loaded configurations once _loader reports
        /// completion.
        /// </summary>
        private LoadMaterialConfigurationFile _materialConfigurationLoader;
        private ExperienceFileLoaded _loader;

        /// <summary>
        /// Recomputed by SetActiveState. It requires both the active state and MultiUserManager
        /// reporting this user as presenter.
        /// </summary>
        private bool _isPresenter;
        private bool _lateJoinStateProcessed;

        private void Awake()
        {
            Instance = this as SwapMaterialManager;
        }

        /// <summary>
        /// Registers UpdateSwapMode as the application's swap-mode callback and resolves the CAD
        /// layer. AddModelReferences filters parts by that layer.
        /// </summary>
        protected virtual void Start()
        {
            ApplicationManager.Instance.OnChangeSwapMaterialMode = UpdateSwapMode;

            _cadModelLayer = LayerMask.NameToLayer("CADModel");
        }

        /// <summary>
        /// Clears the application callback without checking that it still points to this manager.
        /// </summary>
        private void OnDestroy()
        {
            ApplicationManager.Instance.OnChangeSwapMaterialMode = null;

            if (Instance == this as SwapMaterialManager)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Paints every renderer in the current selection, records the changes, and optionally adds
        /// an undo entry and notifies the listener. It relies on a selection method having run
        /// first.
        /// </summary>
        public override void SwapMaterial(Material newMaterial, bool isInvokedByUser = false)
        {
            int componentInstanceID = -1;

            var component = _activeMaterialTransform != null ? _activeMaterialTransform.GetComponentInParent<ComponentInstance>() : null;
            if (component != null)
            {
                componentInstanceID = component.InstanceId;
            }

            if (_currentSelectedRenderers != null)
            {
                // Skips a swap identical to the previous one: same mode, same node, same part and
                // same material, with no reset-all in between. The early return also skips the
                // undo entry, the notifications and the minimap refresh.
                if (!_hasResetAllMaterials && _previousSelectionModeUsed == _selectionModeUsed && _previousSelectedMaterialTransform == _selectedMaterialTransform && _previousActiveMaterialTransform == _activeMaterialTransform && _previousMaterial == newMaterial)
                {
                    return;
                }

                // Creates the bucket for this component before the loop adds renderer entries to
                // it.
                if (!_componentChangedRendererEntries.ContainsKey(componentInstanceID))
                {
                    _componentChangedRendererEntries.Add(componentInstanceID, new Dictionary<Renderer, string>());
                }

                foreach (var currentSelectedRenderer in _currentSelectedRenderers)
                {
                    currentSelectedRenderer.sharedMaterial = newMaterial;
                    _previousMaterial = newMaterial;
                    if (!_changedRenderers.Contains(currentSelectedRenderer))
                    {
                        _changedRenderers.Add(currentSelectedRenderer);
                    }

                    // A renderer that is already tracked keeps its first path entry, so repeated
                    // swaps do not change it.
                    if (!_componentChangedRendererEntries[componentInstanceID].ContainsKey(currentSelectedRenderer))
                    {
                        _componentChangedRendererEntries[componentInstanceID].Add(currentSelectedRenderer, GetRendererString(currentSelectedRenderer));
                    }
                }
            }

            if (isInvokedByUser)
            {
                // The undo entry stores the part path, the material as a data string and the
                // selection mode, so a later path-based ChangeMaterial can replay it.
                UndoManager.Instance.Add(
                    new MaterialChangeAction(
                        _currentSelectedPartName,
                        newMaterial.ToDataString(),
                        (MaterialSelectionMode)_selectionModeUsed
                    )
                );
                UndoManager.Instance.SetState(true);
            }

            // The listener gets every swap made while presenting. The undo listener is told only
            // about swaps the user made.
            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ChangeMaterial(componentInstanceID, _currentSelectedPartName, _selectionModeUsed, newMaterial.ToDataString());
                if (isInvokedByUser && ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.MaterialChange(_currentSelectedPartName, newMaterial.ToDataString(), _selectionModeUsed);
                }
            }

            // Cleared after use so that only the first swap after a reset-all bypasses the repeat
            // check.
            _hasResetAllMaterials = false;

            MinimapManager.Instance?.UpdateMapRender();
        }

        /// <summary>
        /// Puts back material index 0 on each selected renderer and removes the change tracking for
        /// those renderers. A renderer with no stored materials keeps its current material but is
        /// still untracked.
        /// </summary>
        public override void ResetMaterial()
        {
            int componentInstanceID = -1;

            // The component is found the same way as in SwapMaterial, so the reset looks in the
            // same bucket the swap wrote to.
            var component = _activeMaterialTransform != null ? _activeMaterialTransform.GetComponentInParent<ComponentInstance>() : null;
            if (component != null)
            {
                componentInstanceID = component.InstanceId;
            }

            var containsComponentID = _componentChangedRendererEntries.ContainsKey(componentInstanceID);

            foreach (var currentSelectedRenderer in _currentSelectedRenderers)
            {
                if (_materialsDictionary.TryGetValue(currentSelectedRenderer.transform, out var materials) && materials.Count > 0)
                {
                    var material = materials[0];
                    currentSelectedRenderer.sharedMaterial = material;
                }

                if (_changedRenderers.Contains(currentSelectedRenderer))
                {
                    _changedRenderers.Remove(currentSelectedRenderer);
                }

                if (containsComponentID && _componentChangedRendererEntries[componentInstanceID].ContainsKey(currentSelectedRenderer))
                {
                    _componentChangedRendererEntries[componentInstanceID].Remove(currentSelectedRenderer);
                }
            }

            // Removes an emptied bucket, so GetChangedRenderersDictionary lists only components
            // that still have changes.
            if (containsComponentID && _componentChangedRendererEntries[componentInstanceID].Count == 0)
            {
                _componentChangedRendererEntries.Remove(componentInstanceID);
            }

            // Lets the next SwapMaterial repaint the reset part even if it repeats the last one.
            _previousMaterial = null;

            // Assumes the selected part is indexed. The view model is shown that part's original
            // first material.
            if (_selectedMaterialTransform != null)
            {
                _materialSwapVM.UpdateMaterial(_materialsDictionary[_selectedMaterialTransform][0]);
            }
        }

        /// <summary>
        /// Restores every indexed part to its full original material array, then clears all change
        /// tracking. It also sets _hasResetAllMaterials, so the next SwapMaterial is not skipped as
        /// a repeat.
        /// </summary>
        public override void ResetAllMaterials(bool isInvokedByUser = false)
        {
            _hasResetAllMaterials = true;
            var actionResetAllData = new List<(string, string)>();
            foreach (var transform in _materialsDictionary.Keys)
            {
                // Entries whose transform has been destroyed compare equal to null and are
                // skipped.
                if (transform != null)
                {
                    var renderer = transform.GetComponent<Renderer>();
                    if (renderer != null)
                    {
                        if (isInvokedByUser)
                        {
                            // The current material is captured before the restore on the next line
                            // overwrites it; the undo action needs the pre-reset look to reapply.
                            if (_transformReferenceDictionary.TryGetValue(transform, out var materialId))
                            {
                                actionResetAllData.Add((materialId, renderer.sharedMaterial.ToDataString()));
                            }
                            else
                            {
                                Debug.LogWarning("[Materials] Failed to find path for transform!");
                            }
                        }
                        // Assigning the whole array also restores parts with several materials,
                        // which single-part reset only restores at slot 0.
                        renderer.sharedMaterials = _materialsDictionary[transform].ToArray();
                    }
                }
            }

            _changedRenderers.Clear();
            _componentChangedRendererEntries.Clear();

            if (isInvokedByUser)
            {
                UndoManager.Instance.Add(
                    new MaterialResetAllAction(actionResetAllData.ToArray())
                                   );
                UndoManager.Instance.SetState(true);
            }

            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ResetMaterials();
                if (isInvokedByUser && ApplicationManager.Instance.UndoActionListener != null)
                {
                    ApplicationManager.Instance.UndoActionListener.MaterialResetAll(actionResetAllData.ToArray());
                }
            }

            MinimapManager.Instance?.UpdateMapRender();
        }

        /// <summary>
        /// Takes (path, material data string) pairs, such as the undo data captured by
        /// ResetAllMaterials, and reapplies each pair in Selected mode. The swaps are not marked as
        /// user actions, so no undo entries are created, though a presenter still notifies the
        /// listener.
        /// </summary>
        public void RestoreMaterials((string, string)[] materialData)
        {
            _hasResetAllMaterials = false;
            foreach (var (materialId, materialProperties) in materialData)
            {
                SelectComponent(materialId, MaterialSelectionMode.Selected);
                SwapMaterial(InterpretMaterial(materialProperties));
            }
            MinimapManager.Instance?.UpdateMapRender();
        }

        /// <summary>
        /// Drops a component's change bucket without touching renderer materials or
        /// _changedRenderers. A presenter also sends this to the listener.
        /// </summary>
        public override void RemoveMaterialChanges(int instanceId)
        {
            if (_componentChangedRendererEntries.ContainsKey(instanceId))
            {
                _componentChangedRendererEntries.Remove(instanceId);
            }

            if (_actionListener != null && _isPresenter)
            {
                _actionListener.RemoveMaterialChanges(instanceId);
            }
        }

        /// <summary>
        /// An existing listener is kept while active, and a new one is fetched only when none is
        /// held. Deactivating drops the listener, which stops all outgoing notifications.
        /// </summary>
        public virtual void SetActiveState(bool isActive)
        {
            if (isActive)
            {
                if (_actionListener == null)
                {
                    _actionListener = ApplicationManager.Instance.SwapMaterialActionListener;
                }
            }
            else
            {
                _actionListener = null;
            }

            _isPresenter = isActive && MultiUserManager.Instance.IsPresenter;
        }

        /// <summary>
        /// Restores all materials and then discards any queued requests. The queue coroutine
        /// notices the empty queue and stops.
        /// </summary>
        public void ResetMaterials()
        {
            ResetAllMaterials();
            _delayedMaterialSwapCommands.Clear();
        }

        /// <summary>
        /// Resets one part at once and tells the listener. Unlike ResetMaterial(string, mode), it
        /// never queues and it always notifies when presenting.
        /// </summary>
        public void RestoreMaterial(string pathName, MaterialSelectionMode mode)
        {
            SelectComponent(pathName, mode);
            ResetMaterial();
            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ResetMaterial(pathName, (int)mode);
            }
        }

        /// <summary>
        /// Runs at once only when nothing is queued and the part path is indexed. When a
        /// ProductionLayoutManager exists, its layout must also be loaded. Otherwise the reset is
        /// queued. For example, if one change is already waiting, a reset for an indexed part is
        /// still queued so it runs after that change.
        /// </summary>
        public void ResetMaterial(string pathName, MaterialSelectionMode mode)
        {
            var hasPartReference = false;

            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && _referenceDictionary.ContainsKey(pathName) && SwapComponentLoaded())
                    {
                        hasPartReference = true;
                    }
                }
                else if (_referenceDictionary.ContainsKey(pathName))
                {
                    hasPartReference = true;
                }
            }

            if (hasPartReference)
            {
                SelectComponent(pathName, mode);
                ResetMaterial();
                return;
            }

            // The coroutine is started only when none is running; a running one will also pick up
            // this command.
            _delayedMaterialSwapCommands.Add(new MaterialSwapCommand()
            {
                SwapMaterialType = SwapMaterialType.ResetMaterial,
                Part = pathName,
                SelectionMode = mode
            });
            if (!_isProcessingRequests)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }

        /// <summary>
        /// Uses the same run-now-or-queue rule as ResetMaterial(string, mode). The material string
        /// is parsed only when the command actually runs.
        /// </summary>
        public void ChangeMaterial(string pathName, MaterialSelectionMode mode, string materialProperties)
        {
            var hasPartReference = false;
            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && _referenceDictionary.ContainsKey(pathName) && SwapComponentLoaded())
                    {
                        hasPartReference = true;
                    }
                }
                else if (_referenceDictionary.ContainsKey(pathName))
                {
                    hasPartReference = true;
                }
            }

            if (hasPartReference)
            {
                SelectComponent(pathName, mode);
                SwapMaterial(InterpretMaterial(materialProperties));
                return;
            }

            _delayedMaterialSwapCommands.Add(new MaterialSwapCommand()
            {
                SwapMaterialType = SwapMaterialType.ChangeMaterial,
                Part = pathName,
                SelectionMode = mode,
                AdditionalProperties = materialProperties
            });
            if (!_isProcessingRequests)
            {
                StartCoroutine(ProcessDelayedRequests());
            }
        }

        /// <summary>
        /// Without a ProductionLayoutManager, any indexed part is enough to apply at once; with
        /// one, only a loaded layout is required. The configuration is queued otherwise.
        /// </summary>
        public void ChangeConfiguration(int customIndex)
        {
            var hasDictionaryReferences = false;
            if (_delayedMaterialSwapCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded && SwapComponentLoaded())
                    {
                        hasDictionaryReferences = true;
                    }
                }
                else if (_referenceDictionary.Count != 0)
                {
                    hasDictionaryReferences = true;
                }
            }

            if (hasDictionaryReferences)
            {
                if (_customConfigurationBehaviour != null)
                {
                    _customConfigurationBehaviour.ApplyConfiguration(customIndex);
                }
            }
            else
            {
                _delayedMaterialSwapCommands.Add(new MaterialSwapCommand()
                {
                    SwapMaterialType = SwapMaterialType.ChangeConfiguration,
                    CustomIndex = customIndex
                });
                if (!_isProcessingRequests)
                {
                    StartCoroutine(ProcessDelayedRequests());
                }
            }
        }

        public void ProcessedLateJoinState()
        {
            _lateJoinStateProcessed = true;
        }

        public void GazeExit()
        {
            HideTooltip();
        }

        /// <summary>
        /// Tap handler. It does nothing but give failure feedback unless a paintbrush material is
        /// set. A tapped renderer makes its parent the node; a tapped node takes its part from
        /// focusOverride or CurrentFocus. Selected mode paints immediately as a user action, while
        /// Default and Siblings only set the selection.
        /// </summary>
        public void SelectComponent(Transform model, Transform focusOverride = null)
        {
            var canSelect = false;

            if (_materialSwapVM.GetCurrentPaintbrushMaterial)
            {
                GameObject partModel = null;
                MeshNodeViewModel node = null;

                // if part was a part model open parent
                if (model.GetComponent<Renderer>())
                {
                    partModel = model.gameObject;
                    model = model.parent;
                    node = model.GetComponent<MeshNodeViewModel>();
                }
                // must be a submodel
                if (_meshNodeProperties.ContainsKey(model))
                {
                    if (partModel == null)
                    {
                        partModel = focusOverride != null ? focusOverride.gameObject : CurrentFocus;
                        node = partModel.GetComponentInParent<MeshNodeViewModel>();
                    }

                    // Builds the same path form that AddModelReferences uses as a key.
                    _currentSelectedPartName = node.InstanceName + partModel.name;


                    switch (_materialSwapVM.GetMaterialSelectionMode)
                    {
                        case MaterialSelectionMode.Selected:
                            // Needs a part with exactly one original material. The selection is
                            // cleared and rebuilt with just that renderer before painting.
                            if (_materialsDictionary.ContainsKey(partModel.transform) && _materialsDictionary[partModel.transform].Count == 1)
                            {
                                _currentSelectedRenderers.Clear();
                                UpdateSelectionUnderstanding(model, partModel.transform);
                                _currentSelectedRenderers.Add(partModel.GetComponent<Renderer>());
                                SwapMaterial(_materialSwapVM.GetCurrentPaintbrushMaterial, true);
                                canSelect = true;
                            }

                            break;
                        case MaterialSelectionMode.Default:
                            // Needs a node with exactly one distinct material. The selection
                            // becomes every indexed renderer that uses the selected part's first
                            // material, even in other nodes.
                            if (_meshNodeProperties[model].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[model].Materials[0]))
                            {
                                UpdateSelectionUnderstanding(model, partModel.transform);
                                // This copies the list stored in _renderers, so Clear() on the
                                // current selection leaves that stored list intact.
                                _currentSelectedRenderers = new List<Renderer>(_renderers[_materialsDictionary[_selectedMaterialTransform][0]]);
                                canSelect = true;
                            }

                            break;
                        case MaterialSelectionMode.Siblings:
                            if (_materialsDictionary.ContainsKey(partModel.transform) && _materialsDictionary[partModel.transform].Count == 1)
                            {
                                UpdateSelectionUnderstanding(model, partModel.transform);
                                _currentSelectedRenderers.Clear();
                                // Uses the renderers of the node's parent node. If that parent has
                                // no direct renderers, this gathers from all its child nodes,
                                // including this one. It assumes model.parent is an indexed node.
                                _currentSelectedRenderers = _meshNodeProperties[model.parent].GetRenderers();
                                canSelect = true;
                            }

                            break;
                    }
                }
            }

            if (canSelect)
            {
                AudioFeedbackManager.Instance.Tap(model.position);

                // Keeps the previous mode so that SwapMaterial's repeat check can compare it.
                _previousSelectionModeUsed = _selectionModeUsed;
                _selectionModeUsed = (int)_materialSwapVM.GetMaterialSelectionMode;
                // A snapshot is taken only when both the part and the mode differ from the
                // previous tap.
                if ((_previousSelectedMaterialTransform != _selectedMaterialTransform) && _previousSelectionModeUsed != _selectionModeUsed)
                {
                    _currentSelectedSelectionState.Clear();
                    foreach (var currentSelectedSelectionRenderer in _currentSelectedRenderers)
                    {
                        _currentSelectedSelectionState.Add(currentSelectedSelectionRenderer, currentSelectedSelectionRenderer.sharedMaterial);
                    }
                }
            }
            else
            {
                AudioFeedbackManager.Instance.Fail(model.position);
            }
        }

        /// <summary>
        /// Clears every index and the current selection but leaves renderer materials as they are.
        /// The change buckets and the delay queue are not cleared. AddModelReferences must run
        /// again before any part can be selected.
        /// </summary>
        public virtual void ResetMaterialPanel(bool forceRefreshLateJoinStateProcessed = false)
        {
            _changedRenderers.Clear();
            _currentSelectedRenderers.Clear();
            _currentSelectedSelectionState.Clear();
            _renderers.Clear();
            _materialsDictionary.Clear();
            _referenceDictionary.Clear();
            _transformReferenceDictionary.Clear();
            _meshNodeProperties.Clear();
            if (_customConfigurationBehaviour != null)
            {
                _customConfigurationBehaviour.ClearConfigurations();
            }
            if (_materialSwapVM != null)
            {
                _materialSwapVM.ResetUI();
            }

            _hasResetAllMaterials = false;

            _previousActiveMaterialTransform = null;
            _activeMaterialTransform = null;
            _previousSelectedMaterialTransform = null;
            _selectedMaterialTransform = null;

            // The late-join flag is cleared when no listener is held or when a clear is forced, so
            // NetworkedLateJoinProcessed reads false until ProcessedLateJoinState is called again.
            if (_actionListener == null | forceRefreshLateJoinStateProcessed)
            {
                _lateJoinStateProcessed = false;
            }
        }

        /// <summary>
        /// Indexes each active mesh node under modelRoot and its CAD-layer children. Indexing the
        /// same root twice without RemoveModelReferences throws, because Dictionary.Add rejects
        /// duplicate transform keys.
        /// </summary>
        public void AddModelReferences(Transform modelRoot, Guid modelID)
        {
            // If no materials in dictionary and no model selected, this is first load and should apply model ID
            if (_materialsDictionary.Count == 0)
            {
                _modelId = modelID;
            }

            // Without the includeInactive flag, only active mesh nodes are indexed.
            // RemoveModelReferences passes true and so also visits inactive ones.
            var meshNodes = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>());

            foreach (var meshNode in meshNodes)
            {
                var attachedTransform = meshNode.transform;
                _meshNodeProperties.Add(attachedTransform, new MeshNodeProperties
                {
                    ChildMeshNodeProperties = new List<MeshNodeProperties>(),
                    Renderers = new List<Renderer>(),
                    Materials = new List<Material>()
                });
                foreach (Transform child in attachedTransform)
                {
                    if (child.gameObject.layer == _cadModelLayer)
                    {
                        // A CAD-layer child with no MeshRenderer still gets an empty material
                        // list. It is then present in the index but never selectable, because the
                        // count checks need exactly one material.
                        _materialsDictionary.Add(child, new List<Material>());
                        if (child.TryGetComponent(out MeshRenderer childRenderer))
                        {
                            _meshNodeProperties[attachedTransform].Renderers.Add(childRenderer);

                            foreach (var sharedMaterial in childRenderer.sharedMaterials)
                            {
                                if (!_renderers.ContainsKey(sharedMaterial))
                                {
                                    _renderers.Add(sharedMaterial, new List<Renderer>());
                                }
                                // Added once per material slot, so a renderer that holds one
                                // material in two slots is listed twice under it.
                                _renderers[sharedMaterial].Add(childRenderer);
                                if (!_materialsDictionary[child].Contains(sharedMaterial))
                                {
                                    if (_materialsDictionary[child].Count > 0)
                                    {
                                        Debug.Log("[SwapMaterial] Multiple materials for " + child.name);
                                    }
                                    _materialsDictionary[child].Add(sharedMaterial);
                                }
                                if (!_meshNodeProperties[attachedTransform].Materials.Contains(sharedMaterial))
                                {
                                    _meshNodeProperties[attachedTransform].Materials.Add(sharedMaterial);
                                }
                            }
                            // Parts without a MeshRenderer get no path entry, so path-based
                            // requests cannot reach them.
                            var partReferenceID = meshNode.InstanceName + child.name;
                            if (!_referenceDictionary.ContainsKey(partReferenceID))
                            {
                                _referenceDictionary.Add(partReferenceID, child);
                                _transformReferenceDictionary.Add(child, partReferenceID);
                            }
                            else
                            {
                                Debug.LogWarning("[SwapMaterial] Part reference already exists within dictionary");
                            }
                        }
                    }
                }
                // Add first level of MeshNodes to parent
                if (_meshNodeProperties.ContainsKey(attachedTransform.parent))
                {
                    // Links the node only when its parent node is already in _meshNodeProperties,
                    // from this call or an earlier one.
                    _meshNodeProperties[attachedTransform.parent].ChildMeshNodeProperties.Add(_meshNodeProperties[attachedTransform]);
                }
            }
        }

        /// <summary>
        /// Removes the indexes for modelRoot's mesh nodes, including inactive ones. The whole
        /// _renderers entry for each material is dropped, along with any renderers from other
        /// models listed under it.
        /// </summary>
        public void RemoveModelReferences(Transform modelRoot)
        {
            var meshNodes = new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>(true));
            foreach (var meshNode in meshNodes)
            {
                var attachedTransform = meshNode.transform;
                if (_meshNodeProperties.ContainsKey(attachedTransform))
                {
                    _meshNodeProperties.Remove(attachedTransform);
                }

                foreach (Transform child in attachedTransform)
                {
                    if (child.gameObject.layer == _cadModelLayer)
                    {
                        _materialsDictionary.Remove(child);
                        if (child.TryGetComponent(out MeshRenderer childRenderer))
                        {
                            foreach (var sharedMaterial in childRenderer.sharedMaterials)
                            {
                                if (_renderers.ContainsKey(sharedMaterial))
                                {
                                    _renderers.Remove(sharedMaterial);
                                }
                            }
                        }

                        // CAD-layer children without a MeshRenderer never got a path, so removing
                        // them always takes the warning branch.
                        var partReferenceID = meshNode.InstanceName + child.name;
                        if (_referenceDictionary.ContainsKey(partReferenceID))
                        {
                            _transformReferenceDictionary.Remove(_referenceDictionary[partReferenceID]);
                            _referenceDictionary.Remove(partReferenceID);
                        }
                        else
                        {
                            Debug.LogWarning($"[SwapMaterial] Unable to find part reference [{partReferenceID}] for {modelRoot.name}");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the live list, so changes the caller makes also change the manager's tracking.
        /// </summary>
        public List<Renderer> GetChangedRenderers()
        {
            return _changedRenderers;
        }

        /// <summary>
        /// Returns the live dictionary, keyed by component ID as described for
        /// _componentChangedRendererEntries.
        /// </summary>
        public Dictionary<int, Dictionary<Renderer, string>> GetChangedRenderersDictionary()
        {
            return _componentChangedRendererEntries;
        }

        /// <summary>
        /// Applies a ready-made material at once in Selected mode. It never queues and creates no
        /// undo entry.
        /// </summary>
        public void ChangeMaterial(string partName, Material newMaterial)
        {
            if (_referenceDictionary.ContainsKey(partName))
            {
                SelectComponent(partName, MaterialSelectionMode.Selected);
                SwapMaterial(newMaterial);
            }
            else
            {
                Debug.LogError("[SwapMaterial] Unable to find reference to part in dictionary, unable to swap material currently");
            }
        }

        /// <summary>
        /// Looks up the path as the component ID's decimal text followed by partName. For example,
        /// ID 42 and part "Bolt" give "42Bolt". It returns without logging when the component is
        /// not found.
        /// </summary>
        public void ChangeComponentMaterial(int componentInstanceID, string partName, Material newMaterial)
        {
            // component needs to be loaded to find pahtName so cannot find the parent beforehand
            var componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(componentInstanceID);
            if (componentInstance != null)
            {
                var canonicalName = componentInstance.InstanceId.ToString() + partName;
                if (_referenceDictionary.ContainsKey(canonicalName))
                {
                    SelectComponent(canonicalName, MaterialSelectionMode.Selected);
                    SwapMaterial(newMaterial);
                }
                else
                {
                    Debug.LogError("[SwapMaterial] Unable to find reference to part in dictionary, unable to swap material currently");
                }
            }
        }

        /// <summary>
        /// Only forwards the index to the listener while presenting; nothing is applied locally
        /// here.
        /// </summary>
        public void MaterialConfigurationSelected(int index)
        {
            if (_actionListener != null && _isPresenter)
            {
                _actionListener.ChangeConfiguration(index);
            }
        }

        /// <summary>
        /// Replaces any earlier loader with a new one and loads the experiences in the background.
        /// Completion is watched by a coroutine run on CoroutineManager rather than on this
        /// component.
        /// </summary>
        public void ManageMaterialConfigurationExperiences(Guid modelId, List<Experience> materialConfigurationExperiences)
        {
            _modelId = modelId;
            _materialConfigurationLoader = new LoadMaterialConfigurationFile();
            _loader = new ExperienceFileLoaded(_materialConfigurationLoader);
            _loader.LoadInBackground(modelId, materialConfigurationExperiences);

            CoroutineManager.Start(MonitorLoad());
        }

        /// <summary>
        /// Checks _loader every frame until it reports completion, then hands the configurations
        /// over only if the load was neither cancelled nor in error.
        /// </summary>
        private IEnumerator MonitorLoad()
        {
            yield return new WaitUntil(() => _loader.IsComplete);
            if (!_loader.WasCancelled && !_loader.IsError && _customConfigurationBehaviour != null)
            {
                _customConfigurationBehaviour.ProcessConfigurations(_materialConfigurationLoader.MaterialConfigurations);
            }
        }

        /// <summary>
        /// Expects comma-separated values: name, r, g, b, a, metallic, smoothness, at least 7
        /// fields. For example "Red,1,0,0,1,0.5,0.3" gives an opaque red. Any alpha other than
        /// exactly 1 uses the transparent base. float.Parse uses the invariant culture and throws
        /// on malformed input.
        /// </summary>
        public virtual Material InterpretMaterial(string materialPropertiesString)
        {
            var materialProperties = materialPropertiesString.Split(',');
            var materialName = materialProperties[0];
            var materialColor = new Color(float.Parse(materialProperties[1], CultureInfo.InvariantCulture), float.Parse(materialProperties[2], CultureInfo.InvariantCulture),
                float.Parse(materialProperties[3], CultureInfo.InvariantCulture), float.Parse(materialProperties[4], CultureInfo.InvariantCulture));
            var materialMetallic = float.Parse(materialProperties[5], CultureInfo.InvariantCulture);
            var materialSmoothness = float.Parse(materialProperties[6], CultureInfo.InvariantCulture);

            // A new Material is created on every call, copied from the chosen base material.
            var material = new Material(materialColor.a == 1 ? _opaqueMaterial : _transparentMaterial)
            {
                name = materialName,
                color = materialColor
            };
            // Metallic is always set. Smoothness is written under whichever of the two property
            // names the shader exposes.
            material.SetFloat("_Metallic", materialMetallic);
            if (material.HasFloat("_Glossiness"))
            {
                material.SetFloat("_Glossiness", materialSmoothness);
            }
            if (material.HasFloat("_Smoothness"))
            {
                material.SetFloat("_Smoothness", materialSmoothness);
            }
            return material;
        }

        /// <summary>
        /// Shows a tooltip only for indexed nodes, using the same checks the tap path makes.
        /// Selected and Siblings both test the focused object's own material count; Default tests
        /// the node's material count.
        /// </summary>
        protected void GazeEnter(MeshNodeViewModel node)
        {
            if (_meshNodeProperties.ContainsKey(node.transform))
            {
                if (!_materialSwapVM.GetCurrentPaintbrushMaterial)
                {
                    ShowTooltip($"{node.name}: No material stored in paintbrush");
                }
                else
                {
                    switch (_materialSwapVM.GetMaterialSelectionMode)
                    {
                        case MaterialSelectionMode.Siblings:
                            var selectedSibling = CurrentFocus;
                            if (_materialsDictionary.ContainsKey(selectedSibling.transform) && _materialsDictionary[selectedSibling.transform].Count == 1)
                            {
                                ShowTooltip($"{node.name}: Select to swap material");
                            }
                            else
                            {
                                ShowTooltip($"{node.name}: complex materials - swap unavailable");
                            }
                            break;
                        case MaterialSelectionMode.Default:
                            if (_meshNodeProperties[node.transform].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[node.transform].Materials[0]))
                            {
                                ShowTooltip($"{node.name}: Select to swap material");
                            }
                            else
                            {
                                ShowTooltip($"{node.name}: complex materials - swap unavailable");
                            }
                            break;
                        case MaterialSelectionMode.Selected:
                            var selected = CurrentFocus;
                            if (_materialsDictionary.ContainsKey(selected.transform) && _materialsDictionary[selected.transform].Count == 1)
                            {
                                ShowTooltip($"{node.name}: Select to swap material");
                            }
                            else
                            {
                                ShowTooltip($"{node.name}: complex materials - swap unavailable");
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Selection by path, used by network, undo and queued requests. It sets the current node
        /// and part without moving them into the previous fields, so SwapMaterial's repeat check
        /// compares against whatever the last tap left there. An unknown path clears the selection,
        /// so a following swap changes nothing.
        /// </summary>
        private void SelectComponent(string part, MaterialSelectionMode selectionMode)
        {
            _currentSelectedPartName = part;
            if (_referenceDictionary.ContainsKey(part))
            {
                var partReference = _referenceDictionary[part];
                var partReferenceParent = partReference.parent;

                switch (selectionMode)
                {
                    case MaterialSelectionMode.Selected:
                        // Each branch changes the selection only when its check passes; otherwise
                        // the previous selection is left in place.
                        if (_materialsDictionary.ContainsKey(partReference) && _materialsDictionary[partReference].Count == 1)
                        {
                            _currentSelectedRenderers.Clear();

                            _activeMaterialTransform = partReferenceParent;
                            _selectedMaterialTransform = partReference.transform;
                            _currentSelectedRenderers.Add(partReference.GetComponent<Renderer>());
                        }

                        break;
                    case MaterialSelectionMode.Default:
                        if (_meshNodeProperties[partReferenceParent].Materials.Count == 1 && _renderers.ContainsKey(_meshNodeProperties[partReferenceParent].Materials[0]))
                        {
                            _activeMaterialTransform = partReferenceParent;
                            _selectedMaterialTransform = partReference;
                            // A copy of the stored list, as in the tap path, so clearing the
                            // selection later does not empty _renderers.
                            _currentSelectedRenderers = new List<Renderer>(_renderers[_materialsDictionary[_selectedMaterialTransform][0]]);
                        }

                        break;
                    case MaterialSelectionMode.Siblings:
                        if (_materialsDictionary.ContainsKey(partReference) && _materialsDictionary[partReference].Count == 1)
                        {
                            _activeMaterialTransform = partReferenceParent;
                            _selectedMaterialTransform = partReference;
                            _currentSelectedRenderers.Clear();
                            // partReferenceParent is the part's node, so this reads the renderers
                            // of the node one level above it.
                            _currentSelectedRenderers = _meshNodeProperties[partReferenceParent.transform.parent].GetRenderers();
                        }

                        break;
                }
            }
            else
            {
                _currentSelectedRenderers.Clear();
            }
        }

        /// <summary>
        /// Entering swap mode allows saving only for a signed-in user. Saving configurations also
        /// needs a ProductionLayoutManager. Leaving swap mode clears the application's gaze-enter
        /// callback.
        /// </summary>
        protected virtual void UpdateSwapMode(bool isSwapping)
        {
            if (isSwapping)
            {
                if (WebClientManager.Instance.IsSignedIn)
                {
                    if (_materialCreationBehaviour != null)
                    {
                        _materialCreationBehaviour.SetSaveStatus(true);
                    }

                    if (_customConfigurationBehaviour != null)
                    {
                        if (ProductionLayoutManager.Instance != null)
                        {
                            _customConfigurationBehaviour.SetSaveStatus(true);
                        }
                        else
                        {
                            _customConfigurationBehaviour.SetSaveStatus(false);
                        }
                    }
                }
                else
                {
                    if (_materialCreationBehaviour != null)
                    {
                        _materialCreationBehaviour.SetSaveStatus(false);
                    }

                    if (_customConfigurationBehaviour != null)
                    {
                        _customConfigurationBehaviour.SetSaveStatus(false);
                    }
                }
            }
            else
            {
                ApplicationManager.Instance.OnGazeEnterMeshNode = null;
            }
        }

        /// <summary>
        /// Moves the current node and part into the previous fields before storing the new ones.
        /// Only the tap path calls this.
        /// </summary>
        private void UpdateSelectionUnderstanding(Transform model, Transform currentFocus)
        {
            _previousActiveMaterialTransform = _activeMaterialTransform;
            _activeMaterialTransform = model;
            _previousSelectedMaterialTransform = _selectedMaterialTransform;
            _selectedMaterialTransform = currentFocus;
        }


        private bool SwapComponentLoaded()
        {
            return true;
        }

        /// <summary>
        /// First polls every 0.5 s until any layout has loaded and finished loading and at least
        /// one part is indexed. It stops early if the queue has been emptied, for example by
        /// ResetMaterials. It then runs every queued command in one frame, oldest first.
        /// </summary>
        private IEnumerator ProcessDelayedRequests()
        {
            _isProcessingRequests = true;
            while ((ProductionLayoutManager.Instance != null && (!ProductionLayoutManager.Instance.HasLayoutLoaded || ProductionLayoutManager.Instance.IsLoading)) || !SwapComponentLoaded() || _referenceDictionary.Count == 0)
            {
                if (_delayedMaterialSwapCommands.Count == 0)
                {
                    break;
                }

                yield return new WaitForSeconds(0.5f);
            }

            while (_delayedMaterialSwapCommands.Count > 0)
            {
                var command = _delayedMaterialSwapCommands[0];
                // Each command runs in its own try block, so one malformed material string is
                // logged and skipped without stalling the rest of the queue.
                try
                {
                    switch (command.SwapMaterialType)
                    {
                        case SwapMaterialType.ResetMaterial:
                            SelectComponent(command.Part, command.SelectionMode);
                            ResetMaterial();
                            break;
                        case SwapMaterialType.ChangeMaterial:
                            SelectComponent(command.Part, command.SelectionMode);
                            SwapMaterial(InterpretMaterial(command.AdditionalProperties));
                            break;
                        case SwapMaterialType.ChangeConfiguration:
                            if (_customConfigurationBehaviour != null)
                            {
                                _customConfigurationBehaviour.ApplyConfiguration(command.CustomIndex);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
                // The command is removed only after it has run, so requests arriving meanwhile go
                // to the back of the queue. The count check covers a queue emptied during the
                // command.
                if (_delayedMaterialSwapCommands.Count > 0)
                {
                    _delayedMaterialSwapCommands.RemoveAt(0);
                }
            }

            _isProcessingRequests = false;
        }

        /// <summary>
        /// Builds the same path key that AddModelReferences uses, or returns an empty string when
        /// the renderer's parent has no MeshNodeViewModel.
        /// </summary>
        private string GetRendererString(Renderer renderer)
        {
            var renderString = string.Empty;
            if (renderer.transform.parent.TryGetComponent<MeshNodeViewModel>(out var functionalNode))
            {
                renderString = functionalNode.InstanceName;

                renderString += renderer.name;
            }

            return renderString;
        }
    }
}
