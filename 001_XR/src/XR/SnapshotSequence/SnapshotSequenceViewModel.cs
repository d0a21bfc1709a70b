/*
 * Shows a loaded snapshot sequence on the assembly model, one stage at a time. ShowView records
 * every model renderer's and collider's enabled state, then shows stage 0; ClearView puts that
 * state back. Every stage change runs ApplyVisibility, ShowAnnotations and ShowDetails in turn,
 * all driven by CurrentSnapshot. Local commands apply the change first, then relay it through the
 * snapshot action listener. Relayed changes arrive as ISnapshotActionHandler calls and are only
 * applied, never relayed again. Annotations find their parts through IMeshNodeLookup, which uses
 * the same instance-name map as the sequence.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Annotations;
using XR.Assembly;
using XR.General;

namespace XR.SnapshotSequence
{
    /// <summary>
    /// Shows a loaded snapshot sequence one snapshot (stage) at a time: the parts each snapshot
    /// displays, the parts it shows see-through, its annotations, and its name, description and
    /// picture. Stage 0 is the first snapshot (home). Moves made here are relayed to the other
    /// participants through the snapshot action listener, and theirs arrive as handler calls.
    /// </summary>
    public class SnapshotSequenceViewModel : MonoBehaviour, ISnapshotActionHandler, IMeshNodeLookup
    {
        [SerializeField] private TMP_Text _titleText;
        [SerializeField] private TMP_Text _snapshotNameText;
        [SerializeField] private TMP_Text _descriptionText;
        [SerializeField] private TMP_Text _stageText;
        [SerializeField] private Image _snapshotImage;
        /// <summary>
        /// The navigation and display controls, shown only while this participant may drive the
        /// sequence.
        /// </summary>
        [SerializeField] private GameObject _controlsContainer;
        /// <summary>
        /// Used for see-through parts when set; otherwise the application's transparent model
        /// material is used.
        /// </summary>
        [SerializeField] private Material _transparentMaterial;

        private SnapshotData _snapshots;
        private string _zipFileName;
        /// <summary>
        /// -1 means no stage is shown, so CurrentSnapshot is null until ShowStage runs.
        /// </summary>
        private int _currentStage = -1;

        /// <summary>
        /// Stays true until SetActiveState is called. Only the navigation commands check it; the
        /// annotation, show-all and hide-all toggles do not.
        /// </summary>
        private bool _isActive = true;
        /// <summary>
        /// ClearView does not reset these three flags, so they carry over into the next ShowView.
        /// </summary>
        private bool _annotationsVisible = true;
        private bool _showAll;
        private bool _hideAll;

        /// <summary>
        /// Mesh nodes keyed by instance name. They are fetched from the assembly manager in
        /// ShowView, or on demand in TryGetMeshNodeForInstance if the map is empty.
        /// </summary>
        private readonly Dictionary<string, MeshNodeViewModel> _meshNodes = new Dictionary<string, MeshNodeViewModel>();
        /// <summary>
        /// The state of every model renderer and collider before the sequence changed them, put
        /// back when the view is cleared.
        /// </summary>
        private readonly Dictionary<Renderer, bool> _originalRendererStates = new Dictionary<Renderer, bool>();
        private readonly Dictionary<Collider, bool> _originalColliderStates = new Dictionary<Collider, bool>();
        private readonly Dictionary<Renderer, Material[]> _originalMaterials = new Dictionary<Renderer, Material[]>();

        public int CurrentStage => _currentStage;
        public int StageCount => _snapshots?.snapshots == null ? 0 : _snapshots.snapshots.Length;
        public bool AnnotationsVisible => _annotationsVisible;
        public bool IsShowingAll => _showAll;
        public bool IsHidingAll => _hideAll;
        public bool IsActive => _isActive;
        /// <summary>
        /// Returns null while no sequence is loaded or the stage is out of range. Every Show and
        /// Apply step treats null as "nothing to show".
        /// </summary>
        public SnapshotEntry CurrentSnapshot => _currentStage >= 0 && _currentStage < StageCount ? _snapshots.snapshots[_currentStage] : null;

        #region Showing

        /// <summary>
        /// Takes over the model's current look, registers for relayed commands and shows the first
        /// snapshot.
        /// </summary>
        public void ShowView(string zipFileName, SnapshotData snapshots)
        {
            // Restores any earlier sequence's look first, so that the capture below records the
            // untouched model rather than see-through materials or hidden parts.
            ClearView();

            _zipFileName = zipFileName;
            _snapshots = snapshots;

            gameObject.SetActive(true);

            if (AssemblyManager.Instance != null)
            {
                AssemblyManager.Instance.GetAllComponents(_meshNodes);
            }
            CaptureOriginalModelState();

            if (_titleText != null)
            {
                _titleText.text = snapshots?.title ?? string.Empty;
            }

            // Registered before the first stage is shown. Showing stage 0 here is local only and
            // sends no Home to the others.
            ApplicationManager.Instance.SnapshotActionListener?.SetActionHandler(this);

            ShowStage(0);
        }

        /// <summary>
        /// Removes the annotations and gives the model back the look it had before ShowView.
        /// </summary>
        public void ClearView()
        {
            AnnotationManager.Instance?.Clear();
            // Put back before the stage is reset, while the captured dictionaries still hold the
            // original states.
            RestoreOriginalModelState();

            _snapshots = null;
            _zipFileName = null;
            _currentStage = -1;
            _meshNodes.Clear();
        }

        #endregion

        #region Commands (from the snapshot sequence menu)

        public bool CommandNext()
        {
            // Example: with 5 stages at stage 4, 4 + 1 >= 5, so nothing happens and false is
            // returned.
            if (!_isActive || _currentStage + 1 >= StageCount)
            {
                return false;
            }

            ShowStage(_currentStage + 1);
            // Sent after ShowStage, so the relayed number is the new stage.
            ApplicationManager.Instance.SnapshotActionListener?.Next(_currentStage);
            return true;
        }

        public bool CommandBack()
        {
            if (!_isActive || _currentStage <= 0 || StageCount == 0)
            {
                return false;
            }

            ShowStage(_currentStage - 1);
            ApplicationManager.Instance.SnapshotActionListener?.Back(_currentStage);
            return true;
        }

        public bool CommandHome()
        {
            if (!_isActive || StageCount == 0)
            {
                return false;
            }

            ShowStage(0);
            ApplicationManager.Instance.SnapshotActionListener?.Home();
            return true;
        }

        /// <summary>
        /// Jumps to a stage chosen on the menu. Returns false when the stage does not exist.
        /// </summary>
        public bool CommandShowStage(int stage)
        {
            if (!_isActive || stage < 0 || stage >= StageCount)
            {
                return false;
            }

            ShowStage(stage);
            // Stage 0 is relayed as Home, so the others get the same call the Home command sends.
            if (stage == 0)
            {
                ApplicationManager.Instance.SnapshotActionListener?.Home();
            }
            else
            {
                ApplicationManager.Instance.SnapshotActionListener?.ShowStage(stage);
            }
            return true;
        }

        public void SetAnnotationsVisible(bool isOn)
        {
            // Applied locally through the same handler the relayed call uses, then relayed. The
            // active flag is not checked.
            HandleActionAnnotations(isOn);
            ApplicationManager.Instance.SnapshotActionListener?.Annotations(isOn);
        }

        public void SetShowAll(bool isOn)
        {
            HandleActionShowAll(isOn);
            ApplicationManager.Instance.SnapshotActionListener?.ShowAll(isOn);
        }

        public void SetHideAll(bool isOn)
        {
            HandleActionHideAll(isOn);
            ApplicationManager.Instance.SnapshotActionListener?.HideAll(isOn);
        }

        #endregion

        #region ISnapshotActionHandler

        public void SetActiveState(bool isActive, bool isError = false)
        {
            _isActive = isActive;

            if (_controlsContainer != null)
            {
                // Followers lose the controls but still receive the relayed stage changes.
                _controlsContainer.SetActive(isActive);
            }

            // Only an error that also makes the participant inactive closes the view and restores
            // the model.
            if (isError && !isActive)
            {
                ClearView();
                gameObject.SetActive(false);
            }
        }

        public void HandleActionHome()
        {
            if (StageCount > 0)
            {
                ShowStage(0);
            }
        }

        public void HandleActionShowStage(int stage)
        {
            // A relayed stage outside the loaded range is ignored without an error.
            if (stage >= 0 && stage < StageCount)
            {
                ShowStage(stage);
            }
        }

        public void HandleActionAnnotations(bool isOn)
        {
            _annotationsVisible = isOn;
            ShowAnnotations(CurrentSnapshot);
        }

        public void HandleActionShowAll(bool isOn)
        {
            // Show all and hide all exclude each other. Switching one on clears the other, but
            // switching one off leaves the other as it was.
            _showAll = isOn;
            if (isOn)
            {
                _hideAll = false;
            }
            ApplyVisibility(CurrentSnapshot);
        }

        public void HandleActionHideAll(bool isOn)
        {
            _hideAll = isOn;
            if (isOn)
            {
                _showAll = false;
            }
            ApplyVisibility(CurrentSnapshot);
        }

        #endregion

        #region IMeshNodeLookup

        public bool TryGetMeshNodeForInstance(string instanceName, out MeshNodeViewModel meshNode)
        {
            meshNode = null;
            if (string.IsNullOrEmpty(instanceName))
            {
                return false;
            }

            // The map can be empty, for example after ClearView, so it is refilled from the
            // assembly manager before the lookup.
            if (_meshNodes.Count == 0 && AssemblyManager.Instance != null)
            {
                AssemblyManager.Instance.GetAllComponents(_meshNodes);
            }

            // A key whose node has since been destroyed counts as not found.
            return _meshNodes.TryGetValue(instanceName, out meshNode) && meshNode != null;
        }

        #endregion

        #region Stages

        private void ShowStage(int stage)
        {
            _currentStage = stage;
            SnapshotEntry entry = CurrentSnapshot;

            // Visibility is applied before annotations are created, so annotations are built
            // against the stage's model state.
            ApplyVisibility(entry);
            ShowAnnotations(entry);
            ShowDetails(entry);
        }

        private void ShowDetails(SnapshotEntry entry)
        {
            if (_snapshotNameText != null)
            {
                _snapshotNameText.text = entry?.name ?? string.Empty;
            }

            if (_descriptionText != null)
            {
                _descriptionText.text = entry?.description ?? string.Empty;
            }

            if (_stageText != null)
            {
                // The display is one-based. Example: stage index 2 of 5 shows "3 / 5".
                _stageText.text = entry == null ? string.Empty : $"{_currentStage + 1} / {StageCount}";
            }

            if (_snapshotImage != null)
            {
                Sprite picture = null;
                if (entry != null && !string.IsNullOrEmpty(_zipFileName))
                {
                    // The picture is a file inside the experience package.
                    string pictureName = !string.IsNullOrEmpty(entry.embedded_image) ? entry.embedded_image : entry.image;
                    if (!string.IsNullOrEmpty(pictureName))
                    {
                        // The picture is read from the package again on every stage change.
                        picture = ZipUtilities.ImageToSprite(_zipFileName, pictureName);
                    }
                }

                _snapshotImage.sprite = picture;
                // The image object is hidden when there is no package name, no picture name, or no
                // sprite was returned.
                _snapshotImage.gameObject.SetActive(picture != null);
            }
        }

        private void ShowAnnotations(SnapshotEntry entry)
        {
            AnnotationManager annotationManager = AnnotationManager.Instance;
            if (annotationManager == null)
            {
                return;
            }

            // Annotations are cleared on every call. They are rebuilt only when annotations are
            // visible and the snapshot has some, so switching them off just clears them.
            annotationManager.Clear();

            SnapshotAnnotation[] annotations = entry?.GetAnnotations();
            if (_annotationsVisible && annotations != null && annotations.Length > 0)
            {
                // Passes this view as the lookup, so annotations resolve their parts through
                // TryGetMeshNodeForInstance.
                annotationManager.Create(this, annotations, entry.camera);
            }
        }

        /// <summary>
        /// A part is shown when it, or an assembly above it, is among the snapshot's displayed
        /// instances; a snapshot that lists none shows the whole model. Show all and hide all
        /// override the snapshot. Parts listed as transparent are drawn see-through unless the
        /// application has snapshot transparency switched off.
        /// </summary>
        private void ApplyVisibility(SnapshotEntry entry)
        {
            // With no current snapshot, the model keeps whatever state it last had.
            if (entry == null)
            {
                return;
            }

            List<string> displayed = PrepareInstanceNames(entry.instances);
            // With transparency off, the list is empty. Listed see-through parts are then neither
            // transparent nor shown through that list.
            List<string> transparent = ApplicationManager.Instance.IsSnapshotTransparencyOff ? new List<string>() : PrepareInstanceNames(entry.transparentInstances);

            Material transparentMaterial = GetTransparentMaterial();

            foreach (Renderer renderer in new List<Renderer>(_originalRendererStates.Keys))
            {
                if (renderer == null)
                {
                    continue;
                }

                string instanceName = GetInstanceName(renderer.transform);

                // Without a transparent material, nothing is drawn see-through, and
                // transparent-only parts are hidden.
                bool isTransparent = transparentMaterial != null && IsListed(instanceName, transparent);
                bool isVisible;
                if (_hideAll)
                {
                    isVisible = false;
                }
                else if (_showAll || entry.instances == null)
                {
                    isVisible = true;
                }
                else
                {
                    isVisible = IsListed(instanceName, displayed) || isTransparent;
                }

                // Combined with the captured state, so a renderer that was off before ShowView
                // stays off in every snapshot.
                renderer.enabled = isVisible && _originalRendererStates[renderer];
                SetTransparent(renderer, isVisible && isTransparent, transparentMaterial);
            }

            foreach (Collider collider in new List<Collider>(_originalColliderStates.Keys))
            {
                if (collider == null)
                {
                    continue;
                }

                string instanceName = GetInstanceName(collider.transform);
                // See-through parts are never selectable, even with show all on, so their
                // colliders cannot be hit through the transparent view.
                bool isSelectable = !_hideAll && (_showAll || entry.instances == null || IsListed(instanceName, displayed)) && !IsListed(instanceName, transparent);
                collider.enabled = isSelectable && _originalColliderStates[collider];
            }
        }

        private static List<string> PrepareInstanceNames(SnapshotInstance[] instances)
        {
            List<string> names = new List<string>();
            if (instances == null)
            {
                return names;
            }

            foreach (SnapshotInstance instance in instances)
            {
                if (instance != null && !string.IsNullOrEmpty(instance.name))
                {
                    // Each name is converted once per stage into the form the mesh node instance
                    // names use.
                    names.Add(SnapshotData.PrepareNameForInstanceLookup(instance.name));
                }
            }

            return names;
        }

        /// <summary>
        /// Instance names grow along the tree ("0:Frame:Bolt:"), so a part lies under a listed
        /// assembly when the listed name starts its own.
        /// </summary>
        private static bool IsListed(string instanceName, List<string> listedNames)
        {
            if (string.IsNullOrEmpty(instanceName))
            {
                return false;
            }

            foreach (string listed in listedNames)
            {
                // Ordinal prefix test. Example: listed "0:Frame:" matches "0:Frame:Bolt:", so
                // every part under a listed assembly follows it.
                if (instanceName.StartsWith(listed, System.StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        private static string GetInstanceName(Transform part)
        {
            // Searches upward, including inactive objects. A renderer with no mesh node above it
            // gets null and is never listed.
            MeshNodeViewModel node = part.GetComponentInParent<MeshNodeViewModel>(true);
            return node != null ? node.InstanceName : null;
        }

        private Material GetTransparentMaterial()
        {
            if (_transparentMaterial != null)
            {
                return _transparentMaterial;
            }

            var graphicsSettings = Solrelia.GraphicsSettings.GraphicsSettingsManager.Instance;
            return graphicsSettings != null && graphicsSettings.ModelMaterials != null ? graphicsSettings.ModelMaterials.TransparentMaterial : null;
        }

        private void SetTransparent(Renderer renderer, bool isTransparent, Material transparentMaterial)
        {
            if (isTransparent)
            {
                // Only the first swap records the originals. Without this check, a second call
                // would record the see-through array as the original and lose the real materials.
                if (!_originalMaterials.ContainsKey(renderer))
                {
                    Material[] original = renderer.sharedMaterials;
                    _originalMaterials.Add(renderer, original);

                    // Every material slot gets the transparent material, keeping the renderer's
                    // slot count.
                    Material[] seeThrough = new Material[original.Length];
                    for (int i = 0; i < seeThrough.Length; i++)
                    {
                        seeThrough[i] = transparentMaterial;
                    }
                    renderer.sharedMaterials = seeThrough;
                }
            }
            else if (_originalMaterials.TryGetValue(renderer, out Material[] original))
            {
                // The swap is undone as soon as a part stops being see-through, and its entry is
                // removed so it can be swapped again later.
                renderer.sharedMaterials = original;
                _originalMaterials.Remove(renderer);
            }
        }

        #endregion

        #region Model state

        private void CaptureOriginalModelState()
        {
            // An empty or missing model root leaves all three maps empty, so ApplyVisibility then
            // changes nothing.
            _originalRendererStates.Clear();
            _originalColliderStates.Clear();
            _originalMaterials.Clear();

            Transform root = AssemblyManager.Instance != null ? AssemblyManager.Instance.GetChildren : null;
            if (root == null)
            {
                return;
            }

            // Includes inactive children, so parts that are switched off now are restored too.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                _originalRendererStates[renderer] = renderer.enabled;
            }

            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                _originalColliderStates[collider] = collider.enabled;
            }
        }

        private void RestoreOriginalModelState()
        {
            foreach (KeyValuePair<Renderer, Material[]> original in _originalMaterials)
            {
                // A destroyed renderer compares equal to null in Unity, so parts removed during
                // the sequence are skipped.
                if (original.Key != null)
                {
                    original.Key.sharedMaterials = original.Value;
                }
            }

            foreach (KeyValuePair<Renderer, bool> original in _originalRendererStates)
            {
                if (original.Key != null)
                {
                    original.Key.enabled = original.Value;
                }
            }

            foreach (KeyValuePair<Collider, bool> original in _originalColliderStates)
            {
                if (original.Key != null)
                {
                    original.Key.enabled = original.Value;
                }
            }

            _originalMaterials.Clear();
            _originalRendererStates.Clear();
            _originalColliderStates.Clear();
        }

        #endregion

        private void OnDestroy()
        {
            // Unregistered before the view is cleared, so the listener does not call into a
            // destroyed handler.
            if (ApplicationManager.Instance.SnapshotActionListener != null)
            {
                ApplicationManager.Instance.SnapshotActionListener.SetActionHandler(null);
            }

            ClearView();
        }
    }
}
