using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.External;
using XR.ProductStructure;
using XR.SnapshotSequence;
using XR.Utility;

namespace XR.Annotations
    {
    /// <summary>
    /// Handles an individual annotation instance
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    public class AnnotationViewModel : MonoBehaviour
        {
        /// <summary>
        /// One annotation label. Anchored annotations draw a line to their anchor; unanchored ones
        /// are placed relative to the camera.
        /// </summary>
        [SerializeField] RectTransform _canvasRT;
        [SerializeField] TMP_Text _text;
        [SerializeField] bool _keepAboveFloor = true;
    
        LayoutGroup _layoutGroup;
        LineRenderer _line;

        readonly List<MeshNodeViewModel> _associationLinkedParts = new List<MeshNodeViewModel>();

        /// <summary>
        /// Initialisation which places screen-space annotations at the given distance in front of the main camera.
        /// </summary>
        public void Initialise(IMeshNodeLookup manager, SnapshotAnnotation annotation, float distance)
            {

            Transform rt = transform.GetChild(0); // Label
            // The label faces away from the camera, using the position as it was before this
            // method moves it.
            rt.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);

            // Text parsing
            _text.text = annotation.Text;
            _text.fontSize = annotation.GetFontSize();

            // Enable the line visualisation if we're using an in-scene notation
            if (!string.IsNullOrEmpty(annotation.GetAnchorPositionValue()))
                {
                // In-scene anchored annotation
                transform.localPosition = annotation.GetPositionValue().ToLHVector3() * ApplicationManager.Instance.CurrentBaseCADFile.UnitScale;
                // Positions are in CAD units and are scaled to scene units here, as UpdateVisuals
                // does for the anchor.
                StartCoroutine(UpdateVisuals(annotation)); // anchor used here
                }
            else
                {
                // HUD (Screen-space) anchored annotation

                // Doing a bunch of scaling here as the aforementioned units are config placeholders which don't really match
                // their new usage in this context.
                rt.localScale *= 2f;
                distance -= 0.1f; // to account for our own offset
                // Half the visible height at the given distance. Example: distance 1.1 becomes
                // 1.0; with a 60° field of view, half-height is about 0.577.
                float viewHalfHeightAt1M = distance * Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float viewHalfWideAt1M = viewHalfHeightAt1M * Camera.main.aspect;

                // Our frustrum isn't uniformly shaped so we'll reduce its footprint slightly a
                // arbitrary amount - widen/further reduce the range it'll work with
                viewHalfWideAt1M *= 0.75f;
                viewHalfHeightAt1M *= 0.9f;

                // The start point is the top-left corner of the shrunk view rectangle at that
                // distance.
                Vector3 cameraViewPoint = Camera.main.transform.position + (Camera.main.transform.forward * distance) - (Camera.main.transform.right * viewHalfWideAt1M) + (Camera.main.transform.up * viewHalfHeightAt1M);

                float[] anchors = annotation.GetPositionValue().ToFloats();

                // Two values are read as fractions of the full view width and height from the
                // top-left corner. The half-extents are doubled for that reason. For example,
                // 0.5,0.5 gives the centre.
                if (anchors.Length == 2)
                    {
                    viewHalfWideAt1M *= 2f;
                    viewHalfHeightAt1M *= 2f;

                    // We've got anchors so we've got an offset from our default 'top left' starting point
                    cameraViewPoint = cameraViewPoint + (anchors[0] * viewHalfWideAt1M * Camera.main.transform.right) - (anchors[1] * viewHalfHeightAt1M * Camera.main.transform.up);
                    }

                // The world point is converted into parent space because localPosition is what
                // gets set.
                transform.localPosition = transform.parent.InverseTransformPoint(cameraViewPoint);
                }

            // Keep in-scene robust for no-CAD workflows
            if (_keepAboveFloor && transform.position.y < 0.15f)
                {
                Vector3 temp = transform.position;
                temp.y = 0.15f;
                transform.position = temp;
                }
            
            EstablishAssociationHighlights(manager, annotation.Associations);
            }

        /// <summary>
        /// Full initialisation which incorporates in-scene annotations as well as highlighting of associated geometry
        /// </summary>
        public void Initialise(IMeshNodeLookup manager, SnapshotAnnotation annotation, ISnapshotCamera camera)
            {
            Transform rt = transform.GetChild(0); // Label
            rt.rotation = Quaternion.LookRotation(transform.position - Camera.main.transform.position);

            // Text parsing
            _text.text  = annotation.Text;
            _text.fontSize = annotation.GetFontSize();

            // Enable the line visualisation if we're using an in-scene notation
            if (!string.IsNullOrEmpty(annotation.GetAnchorPositionValue()))
                {
                // Snapshot positions are in CAD units and are scaled to scene units here.
                transform.localPosition = annotation.GetPositionValue().ToLHVector3() * ApplicationManager.Instance.CurrentBaseCADFile.UnitScale; 
                StartCoroutine(UpdateVisuals(annotation));
                }
            else
                {
                // Something like a title, place in front of the camera
                rt.localScale *= 2f; // gui elements seem small relative to labels, scaling wider to compensate

                // Start by establishing relative position
                Vector3 camToFocus = (camera.Eye.ToLHVector3() - camera.Target.ToLHVector3());
                float camToFocusMagnitude = camToFocus.magnitude; 

                // Establish half-width and half-height at max-focus-distance
                float viewHalfHeightAtMaxDistance = camToFocusMagnitude * Mathf.Tan(Camera.main.fieldOfView * 0.5f * Mathf.Deg2Rad);
                float viewHalfWideAtMaxDistance = viewHalfHeightAtMaxDistance * Camera.main.aspect;

                // Establish cam-relative vectors that we can use
                Vector3 viewForward = camToFocus.normalized;
                Vector3 viewUp = camera.UpVector.ToLHVector3();
                // Cross(up, forward) gives the right vector in Unity's left-handed system.
                Vector3 viewRight = Vector3.Cross(viewUp, viewForward);

                // Place the annotation at the extents of the screen's height, on the right-hand side, locally relative to the camera.
                // We clamp this length to half the diameter of the volume using the focus distance scaled by the model size as a normalisation and then again scaled to account for the focus distance
                CADFile mainCADFile = ApplicationManager.Instance.CurrentBaseCADFile;
                // Half the model diameter. Diameter is already in metres, the same units as the
                // focus distance on the next line.
                float solutionRadiusAtCADScale = mainCADFile.Diameter / 2f; 
                float focusDistanceAtSolutionScale = (camToFocusMagnitude*mainCADFile.UnitScale)-0.3f; 
                // The smaller of radius and focus distance, with the focus distance pulled 0.3 in.
                float annotationDistance = Mathf.Min(solutionRadiusAtCADScale,focusDistanceAtSolutionScale);
                Vector3 viewPointOffset = (viewForward * annotationDistance) + (viewUp * viewHalfHeightAtMaxDistance) + (viewRight * viewHalfWideAtMaxDistance);

                transform.localPosition = viewPointOffset;
                }
            
            // Keep in-scene robust for no-CAD workflows
            if (_keepAboveFloor && transform.position.y < 0.15f)
                {
                Vector3 temp = transform.position;
                temp.y = 0.15f;
                transform.position = temp;
                }
            
            EstablishAssociationHighlights(manager, annotation.Associations);
            }

        /// <summary>
        /// Runs one frame after Initialise so that transforms and parenting are settled before the
        /// line is laid out.
        /// </summary>
        IEnumerator UpdateVisuals(SnapshotAnnotation annotation)
            {
            // Wait until after we've been activated
            yield return null;

            // Establish vectors
            Vector3 localAnchorPos = annotation.GetAnchorPositionValue().ToLHVector3() * ApplicationManager.Instance.CurrentBaseCADFile.UnitScale - transform.localPosition; 

            _line.SetPosition(0, localAnchorPos);
            _line.SetPosition(1, Vector3.zero);
            _line.enabled = true;

            // Adjustment to where we're pivoting so the canvas is attached correctly based on the angle of the line (anchor point at the top or bottom of the canvas)
            Vector3 modelPosWorld = transform.TransformPoint(localAnchorPos);
            UpdateCanvasPivotPointFromLinePositions(modelPosWorld, transform.position);

            // The layout group is toggled across a frame to force a rebuild after the pivot
            // change.
            _layoutGroup.enabled = false;
            yield return null;
            _layoutGroup.enabled = true;
            }

        void UpdateCanvasPivotPointFromLinePositions(Vector3 modelPosWorld, Vector3 canvasPosWorld)
            {
            // Line is being drawn to a position above our canvas, pivot from the top; vice-versa for below
            float newPivotY = modelPosWorld.y > canvasPosWorld.y ? 1f : 0f; 
            _canvasRT.pivot = new Vector2(_canvasRT.pivot.x, newPivotY);
            _canvasRT.localPosition = Vector3.zero;
            }

        // Called by Unity
        void Awake()
            {
            _line = GetComponent<LineRenderer>();
            _line.enabled = false;
            _layoutGroup = _canvasRT.gameObject.GetComponent<LayoutGroup>();
            }

        void EstablishAssociationHighlights(IMeshNodeLookup manager, AnnotationAssociation[] associations)
            {
            if (associations == null)
                {
                return;
                }

            for (int i = 0; i < associations.Length; ++i)
                {
                // Rename to match the name found in the mesh
                string cleanName = SnapshotData.PrepareNameForInstanceLookup(associations[i].AnchorInstanceName);

                if (manager.TryGetMeshNodeForInstance(cleanName, out MeshNodeViewModel meshNodeViewModel))
                    {
                    // Outline width is overwritten on the shared part. OnDestroy removes the
                    // effect but leaves the width as set.
                    meshNodeViewModel.Outline.OutlineWidth = 10f;
                    // Each add here is paired with a Remove in OnDestroy, through
                    // _associationLinkedParts.
                    ActiveOutlineEffects.Add(meshNodeViewModel, false);
                    _associationLinkedParts.Add(meshNodeViewModel);
                    }
                }
            }

        void OnDestroy()
            {
            if (_associationLinkedParts != null)
                {
                for (int i = 0; i < _associationLinkedParts.Count; i++)
                    {
                    ActiveOutlineEffects.Remove(_associationLinkedParts[i], false);
                    }

                _associationLinkedParts.Clear();
                }
            }
        }
    }
