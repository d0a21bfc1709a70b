/*
 * Shows a tick or cross label when a node is selected and remembers the step on which it was made.
 * It registers with StepTracker as a step monitor and removes itself, together with the node's
 * outline, when a step at or before its own step is loaded, or when the current task differs from
 * the task of that step. It is also destroyed on a mode change or a return to the title, and its
 * canvas follows the node's visibility every frame.
 */
using System;
using System.Collections;
using UnityEngine;
using XR.Assembly;
using XR.ProductStructure;

namespace Tallafen.Guides.Labels
{
    public class SelectionLabel : BaseLabel, IStepMonitor
    {
        #region Editor Fields

        [Header("Type Settings")]
        [SerializeField] Color _correctSelectionColor;
        [SerializeField] Color _incorrectSelectionColor;
        [SerializeField] Sprite _correctSelectionTick;
        [SerializeField] Sprite _incorrectSelectionCross;

        #endregion

        #region Private Fields

        private StepTracker _stepTracker;
        /// <summary>
        /// This is the step that was current when the label was created, and it is the point of
        /// comparison for every later step load.
        /// </summary>
        private Guid _selectionStepId;

        #endregion

        #region Public Properties

        public MeshNodeViewModel ParentMeshNode { get; private set; }

        #endregion

        #region Public Methods

        public void Initialise(MeshNodeViewModel parentNode, bool correctSelection, Guid stepId, string overwriteName = "")
        {
            _stepTracker = StepTracker.Instance;
            // Monitoring starts before the step id is stored, and OnDestroy stops it.
            _stepTracker.StartMonitoring(this);

            Type = correctSelection ? LabelType.CorrectSelection : LabelType.IncorrectSelection;

            ParentMeshNode = parentNode;

            Graphic.gameObject.SetActive(true);

            Graphic.sprite = correctSelection ? _correctSelectionTick : _incorrectSelectionCross;
            CanvasBackground.color = correctSelection ? _correctSelectionColor : _incorrectSelectionColor;
            _selectionStepId = stepId;

            if (overwriteName == "")
            {
                if (parentNode.gameObject.name.StartsWith("MESH_"))
                {
                    name = parentNode.gameObject.name.Remove(0, 5);
                }
                else
                {
                    name = parentNode.name;
                }
            }
            else
            {
                name = overwriteName;
            }

            LabelText.text = name;

            Vector3 pos = parentNode.LabelPoint;

            SetLabelPoints(pos, parentNode.transform, parentNode.RendererBounds, parentNode.transform.lossyScale.x);

            GuidesManager.Instance.OnModeChange += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;

            // Proto required code to let the label know when it shouldn't show
            StartCoroutine(MonitorActiveState());
        }

        public void LoadAStep(Guid stepId)
        {
            // For example, a label made on step S5: loading S6 in the same task keeps it; loading
            // S5 or S4 destroys it; loading any step while the current task is not S5's task also
            // destroys it.
            Guid taskId = _stepTracker.CurrentTask;
            bool isInPreviousTask = GuidesManager.Instance.DataManager.GetTaskId(_selectionStepId) != taskId;
            bool isBeforeStep = _stepTracker.StepIsBefore(stepId, _selectionStepId) || _selectionStepId == stepId;
            if (isInPreviousTask || isBeforeStep)
            {
                ActiveOutlineEffects.Remove(ParentMeshNode, false);
                DestroyLabel();
            }
        }

        /// <summary>
        /// Unloading a step needs no action; only loading decides whether the label stays.
        /// </summary>
        public void UnloadAStep(Guid stepId) { }

        // Proto required method
        private IEnumerator MonitorActiveState()
        {
            while (enabled)
            {
                // Visibility is refreshed every frame while the component stays enabled.
                Canvas.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                LineRenderer.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                yield return null;
            }
        }
        #endregion

        #region Private Methods

        private void OnDestroy()
        {
            // Monitoring is stopped and both subscriptions are removed so that no step load or
            // event reaches a destroyed label.
            _stepTracker.StopMonitoring(this);
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
            GuidesManager.Instance.OnModeChange -= DestroyLabel;
        }

        #endregion
    }
}
