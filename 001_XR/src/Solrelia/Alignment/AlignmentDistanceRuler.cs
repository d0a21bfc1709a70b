/*
 * Draws a distance ruler between two world points: a line with start and end caps, plus a text
 * label showing the measured length. Callers pass endpoints to SetRulerPositions, which
 * initialises camera and display-manager references on first use, rewrites the label and rebuilds
 * the line geometry. LateUpdate then turns the label toward the main camera every frame, so it
 * stays readable as the viewer moves even when the endpoints do not change. Enabled state,
 * direction and instance id are held here and reported to the layout action listener by
 * NotifyPosition.
 */
using XR.Measurement;
using XR.ProductionLayout;
using TMPro;
using Unity.XR.CoreUtils;
using UnityEngine;
using UnityEngine.UI;

namespace Solrelia.Alignment
{
    public class AlignmentDistanceRuler : MonoBehaviour
    {
        [SerializeField]
        private Transform rulerLine;
        [SerializeField]
        private Transform rulerStart;
        [SerializeField]
        private Transform rulerEnd;
        [SerializeField]
        private Transform TextCanvas;
        [SerializeField]
        private TextMeshProUGUI RulerText;
        private Camera _playerCamera;
        private readonly float _labelPositionAlongLine = 0.5f; // Range from 0-1. 0=Start of ruler. 1=End of ruler.
        private Vector3 _textStartAnchor;
        private Vector3 _textEndAnchor;
        private Vector3 _startPosition;
        private Vector3 _endPosition;
        /// <summary>
        /// Length cached by the last SetRulerPositions and returned by GetDistance; it stays 0
        /// until endpoints are first set.
        /// </summary>
        private float _distance = 0;
        private RulerDisplayManager _rulerDisplayManager;
        private bool _isInitialised;
        private bool _isActive;
        private AlignmentDirection _alignmentDirection;
        private ILayoutActionListener _actionListener;
        /// <summary>
        /// Stays -1 until SetInstance assigns an id; NotifyPosition sends whatever value it holds.
        /// </summary>
        public int _instanceId = -1;
        private GameObject _modelGameObject;
        public void SetRulerPositions(Vector3 start, Vector3 end)
        {
            // Positions can arrive before Start has run, and the update steps below need the
            // camera and display manager that Initialise fetches.
            if (!_isInitialised)
            {
                Initialise();
            }

            _startPosition = start;
            _endPosition = end;

            UpdateLabelText();
            UpdateRuler();
            UpdateRulerLine();
        }

        public void EnableRuler()
        {
            gameObject.SetActive(true);
            _isActive = true;
        }

        public void DisableRuler()
        {
            gameObject.SetActive(false);
            _isActive = false;
        }

        public Vector3 GetStartPosition()
        {
            return _startPosition;
        }

        public Vector3 GetEndPosition()
        {
            return _endPosition;
        }

        public bool GetVisibility()
        {
            return _isActive;
        }

        public Transform GetTextTransform()
        {
            return RulerText.transform;
        }

        public void SetRulerAlignmentDirection(AlignmentDirection direction)
        {
            _alignmentDirection = direction;
        }

        public AlignmentDirection GetRulerAlignmentDirection()
        {
            return _alignmentDirection;
        }

        /// <summary>
        /// When active, sends the current endpoints with the direction cast to its integer value;
        /// otherwise it sends a false flag and zero vectors instead of the stored endpoints.
        /// </summary>
        public void NotifyPosition()
        {
            if (_isActive)
            {
                _actionListener.AutoDimension(_instanceId, (int) _alignmentDirection, true, _startPosition, _endPosition);
            }
            else
            {
                _actionListener.AutoDimension(_instanceId, (int) _alignmentDirection, false, Vector3.zero, Vector3.zero);
            }
        }

        public void SetInstance(int instanceId)
        {
            _instanceId = instanceId;
        }

        public float GetDistance()
        {
            return _distance;
        }

        public void SetAttachedModel(GameObject attachedModel)
        {
            _modelGameObject = attachedModel;
        }

        public GameObject GetAttachedModel()
        {
            return _modelGameObject;
        }

        private void UpdateRuler()
        {
            UpdateLabelRotation();
            MakeTextReadable();
        }

        private void UpdateLabelText()
        {
            // Points the canvas right axis along the ruler; the distance is plain Euclidean, e.g.
            // (0,0,0) to (0.3,0.4,0) gives 0.5, which the display manager turns into the label
            // string.
            TextCanvas.right = _endPosition - _startPosition;
            _distance = Vector3.Distance(_startPosition, _endPosition);
            RulerText.text = _rulerDisplayManager.GetDistanceString(_distance);
        }

        private void UpdateLabelRotation()
        {
            // LookAt aims the canvas forward axis at the camera, which shows the text from behind,
            // hence the 180-degree turn about up in MakeTextReadable.
            TextCanvas.LookAt(_playerCamera.transform.position);
        }

        private void MakeTextReadable()
        {
            TextCanvas.Rotate(TextCanvas.up, 180, Space.World);
            UpdateLabelAnchorPositions();
            Vector2 textStart = _playerCamera.WorldToScreenPoint(_textStartAnchor);
            Vector2 textEnd = _playerCamera.WorldToScreenPoint(_textEndAnchor);
            // GetWorldCorners returns bottom-left, top-left, top-right, bottom-right, so the
            // anchors are the left and right edge midpoints; if the left edge lands right of the
            // right edge on screen, a half turn about forward restores left-to-right reading.
            if (textStart.x > textEnd.x)
            {
                TextCanvas.Rotate(TextCanvas.forward, 180, Space.World);
            }

            // With the fraction at 0.5 the label sits at the midpoint, e.g. start (0,0,0) and end
            // (1,0,0) give (0.5,0,0); it is then pushed along canvas up by LabelHeight and toward
            // the camera by LabelAboveNodeHeight, both scaled by the parent's x lossy scale.
            Vector3 position = _startPosition + (_endPosition - _startPosition) * _labelPositionAlongLine;
            TextCanvas.position = position +
                                  (TextCanvas.up * _rulerDisplayManager.LabelHeight - TextCanvas.forward * _rulerDisplayManager.LabelAboveNodeHeight) *
                                  TextCanvas.parent.lossyScale.x;
        }

        private void UpdateLabelAnchorPositions()
        {
            Vector3[] corners = new Vector3[4];
            RulerText.rectTransform.GetWorldCorners(corners);
            _textStartAnchor = (corners[0] + corners[1]) / 2;
            _textEndAnchor = (corners[2] + corners[3]) / 2;
        }
        private void UpdateRulerLine()
        {
            Vector3 direction = _endPosition - _startPosition;
            Vector3 scale = rulerLine.localScale;
            Vector3 position = _startPosition + direction / 2;
            float lineStartScale = rulerStart.localScale.y;
            float lineEndScale = rulerEnd.localScale.y;
            // A missing parent or a zero x scale falls back to 1, so the division below never
            // divides by zero.
            float parentScale = rulerLine.parent != null ? rulerLine.parent.lossyScale.x : 1;
            if (parentScale == 0)
            {
                parentScale = 1;
            }

            // The line's y scale covers the gap left after both caps, converted into parent-local
            // units and halved: length 1, caps 0.05 each and parent scale 1 give (1 - 0.1) / 2 =
            // 0.45; a gap shorter than the caps is clamped to 0 below.
            scale.y = (direction.magnitude - (lineStartScale + lineEndScale) * parentScale) / (2 * parentScale);

            if (scale.y < 0)
            {
                scale.y = 0;
            }

            rulerLine.localScale = scale;
            // Turns the line's parent so its up axis runs along the ruler, which makes every local
            // y offset below lie on the measured direction.
            rulerLine.parent.up = direction;
            transform.position = position;

            position = rulerLine.localPosition;
            // Shifts the line centre by half the difference between the caps; with equal caps it
            // stays at 0.
            position.y = (lineStartScale - lineEndScale) / 2;
            rulerLine.localPosition = position;

            position = rulerStart.transform.localPosition;
            // Caps sit at the ends, inset by their own y scale: length 1 with caps of 0.05 puts
            // the start at -0.45 and the end at 0.45; the end cap reuses the start cap's local x
            // and z.
            position.y = lineStartScale - direction.magnitude / 2;
            rulerStart.transform.localPosition = position;
            position.y = direction.magnitude / 2 - lineEndScale;
            rulerEnd.transform.localPosition = position;
        }

        private void Initialise()
        {
            _isInitialised = true;
            _playerCamera = Camera.main;
            _rulerDisplayManager = RulerDisplayManager.Instance;

            float scale =  1f / transform.lossyScale.x;  // Useful calculation to scale the ruler back to its original size after scaling it by the parent scale.
            // Cancels inherited scale, e.g. a lossy x scale of 0.5 gives a local scale of 2.
            transform.localScale = new Vector3(scale, scale, scale);
        }

        private void Awake()
        {
            // Fetched here rather than in Initialise, so NotifyPosition can reach the listener
            // even before the first SetRulerPositions.
            _actionListener = ApplicationManager.Instance.LayoutActionListener;
        }

        private void Start()
        {
            if (!_isInitialised)
            {
                Initialise();
            }
        }

        /// <summary>
        /// LateUpdate runs after the frame's Update calls, so the label follows the camera's latest
        /// position.
        /// </summary>
        private void LateUpdate()
        {
            UpdateRuler();
        }
    }
}
