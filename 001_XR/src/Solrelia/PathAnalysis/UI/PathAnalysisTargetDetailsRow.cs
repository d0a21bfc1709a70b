using TMPro;
using UnityEngine;
using XR.ProductionLayout.ComponentManipulationAnalysis;

namespace Solrelia.PathAnalysis.UI
{
    /// <summary>
    /// A row of the component manipulation analysis pages for one chosen part: its name and where
    /// it stands against its layout position in the current step of the analysis. The row is made
    /// once per part and moved between the pages' lists.
    /// </summary>
    public class PathAnalysisTargetDetailsRow : MonoBehaviour
    {
        [SerializeField] private TextMeshProUGUI _nameText = null;
        [SerializeField] private TextMeshProUGUI _statusText = null;
        [SerializeField] private Color _atLayoutPositionColor = Color.green;
        [SerializeField] private Color _awayFromLayoutPositionColor = Color.white;

        private AnalysisTargetComponent _linkedTarget;

        public void SetLinkedContent(AnalysisTargetComponent analysisTarget)
        {
            _linkedTarget = analysisTarget;
            _nameText.text = analysisTarget.LinkedComponent != null ? analysisTarget.LinkedComponent.name : analysisTarget.name;
            UpdateStatus();
        }

        /// <summary>
        /// The part moves while the row is shown, so its status is read every frame.
        /// </summary>
        private void Update()
        {
            UpdateStatus();
        }

        private void UpdateStatus()
        {
            if (_linkedTarget == null)
            {
                return;
            }

            bool atLayoutPosition = _linkedTarget.IsAtEndPositionAndRotation;
            string status;
            switch (_linkedTarget.CMAState)
            {
                case CMAState.SelectComponent:
                    status = "Selected";
                    break;
                case CMAState.SetStartPosition:
                    status = atLayoutPosition ? "At layout position - move it to its start position" : "Start position ready to confirm";
                    break;
                case CMAState.ReadyToMoveToEnd:
                case CMAState.ManipulatingComponent:
                    status = atLayoutPosition ? "At layout position" : "Move it back to its layout position";
                    break;
                case CMAState.ManipulationSuccessfullyComplete:
                    status = "Returned to layout position";
                    break;
                default:
                    status = string.Empty;
                    break;
            }

            _statusText.text = status;
            _statusText.color = atLayoutPosition ? _atLayoutPositionColor : _awayFromLayoutPositionColor;
        }
    }
}
