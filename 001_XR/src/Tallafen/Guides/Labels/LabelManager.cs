/*
 * A singleton that creates, tracks and removes the labels shown over the model. It keeps three
 * kinds: model labels for the nodes at one tree level, shown a page at a time; at most one label
 * per guide shape; and tick or cross selection labels. Labels report their own destruction through
 * LabelDestroyed, which removes them from the matching list or map, and visible model labels are
 * tracked through AddToActiveLabels and RemoveFromActiveLabels. Incorrect-selection labels are
 * cleared by a timer, and shape labels follow grab events from GuidesGrabBehaviour.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using UnityEngine;
using XR.Assembly;

namespace Tallafen.Guides.Labels
{
    public class LabelManager : MonoBehaviour
    {
        public static LabelManager Instance { get; private set; }

        #region Editor Fields

        [SerializeField] private GameObject _nodeLabelPrefab;
        [SerializeField] private GameObject _selectionLabelPrefab;
        [SerializeField] private GameObject _shapeLabelPrefab;
        #endregion

        #region Private Fields

        private const float INCORRECT_SELECTION_TIMER = 2f; //in seconds

        private GuidesManager _guidesManager;
        private Transform _labelContainer;
        /// <summary>
        /// These are all model labels for the current level, in creation order, and paging indexes
        /// into this list.
        /// </summary>
        private List<BaseLabel> _modelLabels = new List<BaseLabel>();
        /// <summary>
        /// This subset holds the model labels currently visible and is kept up to date through
        /// AddToActiveLabels and RemoveFromActiveLabels.
        /// </summary>
        private List<BaseLabel> _activeModelLabels = new List<BaseLabel>();

        private List<BaseLabel> _correctSelectionLabels = new List<BaseLabel>();
        private List<BaseLabel> _incorrectSelectionLabels = new List<BaseLabel>();

        /// <summary>
        /// Each shape has at most one label, which AddShapeLabel enforces.
        /// </summary>
        private Dictionary<GuideShape, ShapeLabel> _shapeLabels = new Dictionary<GuideShape, ShapeLabel>();

        #endregion

        #region Public Properties

        public bool ModelLabelsShowing => _activeModelLabels.Count > 0;
        public int MaximumLabels { get; private set; }
        public int CurrentLevel { get; private set; }

        public int CurrentPage { get; private set; }
        public int MaxPages { get; private set; }
        /// <summary>
        /// A new read-only wrapper over _modelLabels is built on every read.
        /// </summary>
        public ReadOnlyCollection<BaseLabel> LabelsThisLevel => new ReadOnlyCollection<BaseLabel>(_modelLabels);

        #endregion

        #region Public Methods

        /// <summary>
        /// Will either show labels on the current page or hide them all
        /// </summary>
        /// <param name="active"></param>
        public void SetLabelsActiveState(bool active)
        {
            if (active)
            {
                // The loop runs over a copy so that it stays valid if hiding a label removes it
                // from _activeModelLabels.
                foreach (var label in _activeModelLabels.ToList())
                {
                    label.SetLabelActiveState(false);
                }

                // The page shows the range [page × max, page × max + max), clamped to the label
                // count. For example, 7 labels, 3 per page and page 2 give start 6, end 9 clamped
                // to 7, so a single label is shown.
                int startIndex = CurrentPage * MaximumLabels;
                int endIndex = startIndex + MaximumLabels;

                //doing this to ensure indicies are always in range
                endIndex = endIndex > LabelsThisLevel.Count ? LabelsThisLevel.Count : endIndex; //ternary method

                for (int i = startIndex; i < endIndex; i++)
                {
                    _modelLabels[i].SetLabelActiveState(true);
                }
            }
            else
            {
                foreach (var label in _activeModelLabels.ToList())
                {
                    label.SetLabelActiveState(false);
                }

                // Hiding all labels also resets paging to the first page.
                CurrentPage = 0;
            }
        }

        public void GoToFirstPage()
        {
            CurrentPage = 0;
        }

        public void NextPage()
        {
            // Paging wraps around: with MaxPages 3, the page after 2 is 0.
            CurrentPage = CurrentPage + 1 <= MaxPages - 1 ? CurrentPage + 1 : 0; //ternary method

            SetLabelsActiveState(true);
        }

        public void PreviousPage()
        {
            // With MaxPages 3, the page before 0 is 2.
            CurrentPage = CurrentPage - 1 >= 0 ? CurrentPage - 1 : MaxPages - 1; //ternary method

            SetLabelsActiveState(true);
        }

        public void ExpandLabels()
        {
            // The centre is the average position of the visible labels, and each label is then
            // pushed outward from it through IncreaseDistance.
            var averagePosition = new Vector3();

            foreach (NodeLabel label in _activeModelLabels)
            {
                averagePosition += label.transform.position;
            }

            averagePosition /= _activeModelLabels.Count;

            foreach (NodeLabel label in _activeModelLabels)
            {
                label.IncreaseDistance(averagePosition);
            }
        }

        /// <summary>
        /// Destroys all model labels
        /// </summary>
        public void DestroyLabels()
        {
            // The loop runs over a copy so that it is unaffected if destroying a label removes it
            // from _modelLabels through LabelDestroyed.
            foreach (NodeLabel child in _modelLabels.ToList())
            {
                child.DestroyLabel();
            }

            CurrentLevel = 0;
            CurrentPage = 1;
            MaxPages = 1;
            LabelsPanel.Instance.RefreshUI();
        }

        /// <summary>
        /// Called when any label is destroyed, removes it from the LabelManager's list of labels
        /// </summary>
        /// <param name="label"></param>
        public void LabelDestroyed(BaseLabel label)
        {
            // The label's Type picks which collection it is dropped from.
            switch (label.Type)
            {
                case BaseLabel.LabelType.Standard:
                    if (_modelLabels.Contains(label))
                    {
                        _modelLabels.Remove(label);
                    }

                    if (_activeModelLabels.Contains(label))
                    {
                        _activeModelLabels.Remove(label);
                    }
                    break;

                case BaseLabel.LabelType.Shape:
                    var shapeLabel = (ShapeLabel)label;
                    // The entry is removed only if it still maps to this label. If an older label
                    // for the shape was replaced in AddShapeLabel, destroying that older label
                    // must not drop the new label's entry.
                    if (_shapeLabels.TryGetValue(shapeLabel.PairedShape, out ShapeLabel mappedLabel) && mappedLabel == shapeLabel)
                    {
                        _shapeLabels.Remove(shapeLabel.PairedShape);
                    }
                    break;

                case BaseLabel.LabelType.CorrectSelection:
                    if (_correctSelectionLabels.Contains(label))
                    {
                        _correctSelectionLabels.Remove(label);
                    }
                    break;

                case BaseLabel.LabelType.IncorrectSelection:
                    if (_incorrectSelectionLabels.Contains(label))
                    {
                        _incorrectSelectionLabels.Remove(label);
                    }
                    break;

                default:
                    break;
            }
        }

        public void SetMaximumLabels(int numberOfLabels)
        {
            // MaxPages is not recomputed here; it is worked out when labels are next generated.
            MaximumLabels = numberOfLabels;

            GuidesSettings.Instance.UpdateMaximumLabels(numberOfLabels, false);
            LabelsPanel.Instance.RefreshUI();
        }

        public void AddToActiveLabels(BaseLabel label)
        {
            if (!_activeModelLabels.Contains(label))
            {
                _activeModelLabels.Add(label);
            }
        }

        public void RemoveFromActiveLabels(BaseLabel label)
        {
            if (_activeModelLabels.Contains(label))
            {
                _activeModelLabels.Remove(label);
            }
        }

        private void ShapeGrabStateChanged(bool isGrabbed, GuideShape shape)
        {
            // While its shape is grabbed, the label holds its position. Null shapes and shapes
            // without a label are ignored.
            if (shape != null && _shapeLabels.ContainsKey(shape))
            {
                _shapeLabels[shape].SetMaintainPositionForShapeLabel(isGrabbed);
            }
        }

        #endregion
        #region Shape Labels Methods
        public void AddShapeLabel(GuideShape shape)
        {
            var newLabel = Instantiate(_shapeLabelPrefab, _labelContainer).GetComponent<ShapeLabel>();

            newLabel.Initialise(shape);

            // Only one label is kept per shape; an older label for the same shape is destroyed and
            // dropped from the map.
            if (_shapeLabels.ContainsKey(shape))
            {
                _shapeLabels[shape].DestroyLabel();
                _shapeLabels.Remove(shape);
            }
            _shapeLabels.Add(shape, newLabel);

            newLabel.SetLabelActiveState(true);
        }

        public void DestroyShapeLabel(GuideShape shape)
        {
            // If the shape has no label, nothing happens.
            if (_shapeLabels.TryGetValue(shape, out ShapeLabel label))
            {
                label.DestroyLabel();
                _shapeLabels.Remove(shape);
            }
        }
        #endregion
        #region Model Labels Methods

        /// <summary>
        /// Called when user expands a node/level
        /// </summary>
        /// <param name="model"></param>
        /// <param name="level"></param>
        public void GenerateLabelsForGuidesObject(GuidesObject model, int level)
        {
            // Existing model labels are destroyed before the new level is built.
            DestroyLabels();

            CurrentLevel = level;

            List<MeshNodeViewModel> nodesThisLevel = new List<MeshNodeViewModel>();

            foreach (var node in model.Nodes)
            {
                if (node.TreeLevel == level)
                {
                    nodesThisLevel.Add(node);
                }
            }

            // The number of pages is the node count divided by the page size, rounded up. For
            // example, 7 nodes at 3 per page give ceil(2.33) = 3 pages, and zero nodes give 0
            // pages.
            MaxPages = (int)System.Math.Ceiling((float)nodesThisLevel.Count / (float)MaximumLabels);

            for (int i = 0; i < nodesThisLevel.Count; i++)
            {
                MeshNodeViewModel node = nodesThisLevel[i];

                var newLabel = Instantiate(_nodeLabelPrefab, _labelContainer).GetComponent<NodeLabel>();

                newLabel.Initialise(node);

                // Every label is created hidden, and then only the first page is shown by
                // SetLabelsActiveState.
                newLabel.SetLabelActiveState(false);

                _modelLabels.Add(newLabel);
            }

            CurrentPage = 0;
            SetLabelsActiveState(true);
        }
        #endregion
        #region Selection Labels Methods

        public void GenerateLabelOnSelection(bool correctSelection, MeshNodeViewModel node, string overwriteName = "")
        {
            var newLabel = Instantiate(_selectionLabelPrefab, _labelContainer).GetComponent<SelectionLabel>();

            // The label records the current step so that it can remove itself when that step or an
            // earlier one is loaded again.
            newLabel.Initialise(node, correctSelection, StepTracker.Instance.CurrentStep, overwriteName);

            if (correctSelection)
            {
                _correctSelectionLabels.Add(newLabel);
            }
            else
            {
                _incorrectSelectionLabels.Add(newLabel);
                // A timer starts for each incorrect label. Each timer clears all incorrect labels,
                // so a label made shortly before an earlier timer ends is removed in under two
                // seconds.
                StartCoroutine(IncorrectLabelsSelectionTimer());
            }

            newLabel.SetLabelActiveState(true);
        }

        public bool LabelAlreadyGenerated(MeshNodeViewModel mesh)
        {
            // Only correct-selection labels are checked, matched by their mesh node.
            foreach (SelectionLabel correctSelection in _correctSelectionLabels)
            {
                if (correctSelection.ParentMeshNode == mesh) return true;
            }

            return false;
        }
        #endregion

        private IEnumerator IncorrectLabelsSelectionTimer()
        {
            yield return new WaitForSeconds(INCORRECT_SELECTION_TIMER);

            foreach (SelectionLabel selectionLabel in _incorrectSelectionLabels.ToList())
            {
                selectionLabel.DestroyLabel();
            }

            // The list is emptied as well, in case a destroyed label has not yet removed itself
            // through LabelDestroyed.
            _incorrectSelectionLabels.Clear();

            yield break;
        }

        #region Unity Methods

        private void Awake()
        {
            // Other scripts reach the manager through Instance, so it is set in Awake, before any
            // Start method runs.
            Instance = this;
        }

        private void Start()
        {
            _guidesManager = GuidesManager.Instance;

            // All labels are instantiated under this container, which sits at the world origin
            // under the manager.
            var labelManagerGO = new GameObject("LabelContainer");
            _labelContainer = labelManagerGO.transform;
            _labelContainer.SetParent(transform);
            _labelContainer.position = Vector3.zero;

            CurrentPage = 0;
            MaxPages = 1;

            CurrentLevel = 0;

            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged += ShapeGrabStateChanged;
        }

        private void OnDestroy()
        {
            GuidesGrabBehaviour.Instance.OnShapeGrabStateChanged -= ShapeGrabStateChanged;

            // The container and every label inside it are destroyed along with the manager.
            Destroy(_labelContainer.gameObject);
        }

        #endregion
    }
}
