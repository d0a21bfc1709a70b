/*
 * Shows guides linking the QR marker to the point on the model that should sit on it, hides them
 * after a delay, and on button press turns the XR origin to face along the QR marker and, when
 * allowed, moves the model so that point lands on the QR centre. CalculateQRCodeModelPosition
 * supplies the model root and the world target point to both the guides and the placement. The
 * target is either a non-zero offset saved as a property of the current CAD file, or the model's
 * lower centre. Guide hiding runs through one coroutine at a time, guarded by _isDelayingHide and
 * timed by the shared _hideTime, which each public handler rewrites. The button label and the
 * presenter-change subscription follow the collaboration state on enable and disable.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using XR;
using XR.CADModel;
using XR.Assembly;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;
using XR_General;

namespace QRCodes
{
    /// <summary>
    /// Handles setting the QR code position of the model
    /// </summary>
    public class QRCodePositionBehaviour : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text _buttonActionText;

        /// <summary>
        /// Seconds between OnHidePositionGuide and the guides actually hiding.
        /// </summary>
        [SerializeField]
        private float _hideGuidesDelayTime = 2.0f;

        [SerializeField]
        private Transform _centreQR;

        [SerializeField]
        private Transform _guideLine;
        
        [SerializeField]
        private Transform _offsetLine;
        
        [SerializeField]
        private Transform _originIndicator;

        [SerializeField]
        private Transform _offsetIndicator;

        /// <summary>
        /// Name of the CAD file property that holds the saved offset, read and parsed by
        /// GetQROffset.
        /// </summary>
        private const string QR_OFFSET = "QR_CODE_OFFSET";

        /// <summary>
        /// Time.time deadline for the pending hide; 0 tells HideGuidesWithDelay to finish without
        /// hiding.
        /// </summary>
        private float _hideTime;
        /// <summary>
        /// True while a HideGuidesWithDelay coroutine is pending, so only one runs; it stays set
        /// across a disable so OnEnable can restart the coroutine.
        /// </summary>
        private bool _isDelayingHide;
        
        
        public void OnShowPositionGuide()
        {
            CalculateQRCodeModelPosition(out Transform modelMeshRoot, out Vector3 targetPosition, out bool isOffset);

            // With a saved offset, the origin indicator is parented at the model root's origin so
            // it moves with the model, and the offset indicator marks the target; otherwise the
            // origin indicator marks the target and the offset indicator the root.
            if (isOffset)
            {
                _originIndicator.parent = modelMeshRoot;
                _originIndicator.localPosition = Vector3.zero;
                _originIndicator.gameObject.SetActive(true);
                _offsetIndicator.position = targetPosition;
                _offsetIndicator.gameObject.SetActive(true);

                // The line is drawn only when the two points are more than 0.001 units apart,
                // which avoids aiming it along a near-zero vector.
                Vector3 diff = targetPosition - modelMeshRoot.position;
                if (diff.magnitude > .001f)
                {
                    // The local y scale is set to the distance, the line is centred at the
                    // midpoint and its up axis is aimed along diff, so a mesh one unit long on its
                    // y axis spans both points; e.g. root (0,0,0) and target (0,0.4,0.3) give
                    // length 0.5 and centre (0,0.2,0.15).
                    Vector3 scale = _offsetLine.localScale;
                    scale.y = diff.magnitude;
                    _offsetLine.localScale = scale;
                    _offsetLine.position = modelMeshRoot.position + diff / 2f;
                    _offsetLine.up = diff;

                    _offsetLine.gameObject.SetActive(true);
                }
            }
            else
            {
                _originIndicator.parent = transform;
                _originIndicator.position = targetPosition;
                _originIndicator.gameObject.SetActive(true);
                _offsetIndicator.position = modelMeshRoot.position;
                _offsetIndicator.gameObject.SetActive(true);
            }


            // The guide line from the QR centre to the target is stretched the same way.
            Vector3 diffLine = targetPosition - _centreQR.position;
            if (diffLine.magnitude > .001f)
            {
                Vector3 scaleLine = _guideLine.localScale;
                scaleLine.y = diffLine.magnitude; 
                _guideLine.localScale = scaleLine;
                _guideLine.position = _centreQR.position + diffLine / 2f;
                _guideLine.up = diffLine;

                _guideLine.gameObject.SetActive(true);
            }

            // Cancels any pending delayed hide, because the coroutine ends without hiding once it
            // sees 0.
            _hideTime = 0;
        }
        
        public void OnHidePositionGuide()
        {
            // Each call pushes the deadline back, so repeated calls extend the one running delay
            // instead of starting more coroutines.
            _hideTime = Time.time + _hideGuidesDelayTime;

            if (!_isDelayingHide)
            {
                _isDelayingHide = true;
                StartCoroutine(HideGuidesWithDelay());
            }
        }
        
        public void OnQRCodeButtonPressed()
        {
            // Setting the deadline to now lets a running coroutine end and hide on its next frame;
            // with none running, the guides hide at once.
            _hideTime = Time.time;

            if (!_isDelayingHide)
                HideGuides();


            bool InLayout = ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.HasLayoutLoaded;


            //Move and rotate the XR Origin (this moves the user, not the model) to align to the QR Code. 
            if (XROriginManager.Transform != null)
            {
                //calculate the up facing axis of the QR code
                EAxisDirection axis = _centreQR.GetClosestAxisTo(Vector3.up);
                
                //based on the calculated OpenXR Origin axis, check align either the right or up vector
                Vector3 forwardVector = Vector3.zero;
                // The Y cases use the QR's forward vector and the X and Z cases use its up vector,
                // so the chosen vector is never along the axis reported as closest to world up.
                switch (axis) {
                    case EAxisDirection.RightX:
                        forwardVector = _centreQR.up;
                        break;
                    case EAxisDirection.LeftX:
                        forwardVector = _centreQR.up;
                        break;
                    case EAxisDirection.UpY:
                        forwardVector = _centreQR.forward;
                        break;
                    case EAxisDirection.DownY:
                        forwardVector = _centreQR.forward;
                        break;
                    case EAxisDirection.ForwardZ:
                        forwardVector = _centreQR.up;
                        break;
                    case EAxisDirection.BackZ:
                        forwardVector = _centreQR.up;
                        break;
                }

                //ensure floor is at y-pos 0
                XROriginManager.Transform.position = new Vector3(_centreQR.position.x, 0, _centreQR.position.z);

                // The vector is projected flat, and the signed yaw from the origin's forward to it
                // turns the origin about world up in place; e.g. forward +Z and a projected +X
                // give 90 degrees.
                float angle = Vector3.SignedAngle(XROriginManager.Transform.forward, Vector3.ProjectOnPlane(forwardVector, Vector3.up), Vector3.up);
                XROriginManager.Transform.Rotate(Vector3.up, angle, Space.World);

            }


            // Don't move model for non-presenters
            if (!CanMoveModel)
                return;

            // In a layout, the model is wrapped as a component instance and only translated,
            // between ManipulationStart and ManipulationEnd.
            if (InLayout)
            {
                CalculateQRCodeModelPosition(out Transform modelMeshRoot, out Vector3 targetPosition, out bool isOffset);

                // Create this here as in the layout, no longer assumes the model is instanced
                ComponentInstance productionLayoutComponent = XR.ProductionLayout.BaseComponentInstance.EnsureComponentInstance(modelMeshRoot.gameObject, modelMeshRoot);

                // Move model to the QR code position
                productionLayoutComponent.ManipulationStart(false);
                // The model moves by the QR centre minus the target, converted into parent space
                // because localPosition is set; e.g. QR (2,0,1), root (0,0,0) and target
                // (0,-0.5,0) give world (2,0.5,1).
                productionLayoutComponent.transform.localPosition = productionLayoutComponent.transform.parent.InverseTransformPoint(_centreQR.position + modelMeshRoot.position - targetPosition);
                productionLayoutComponent.ManipulationEnd();
            }
            else
            {
                // Old code
                var cadModelVM = AssemblyManager.Instance.Root.GetComponentInParent<CADModelViewModel>();
                // Outside a layout, the CAD model takes the QR rotation first.
                if (cadModelVM != null)
                {
                    cadModelVM.transform.rotation = _centreQR.rotation;

                    // The target is recomputed after rotating because it depends on the model's
                    // orientation.
                    CalculateQRCodeModelPosition(out Transform modelMeshRoot, out Vector3 targetPosition, out bool isOffset);
                    cadModelVM.transform.position = _centreQR.position + cadModelVM.transform.position - targetPosition;
                }
                else
                {
                    Debug.Log("[QRCodes] Failed to find CADModelViewModel");
                }
            }

            
        }



        /// <summary>
        /// True outside collaboration, or for the presenter; it gates the model move and the button
        /// label.
        /// </summary>
        private bool CanMoveModel
        {
            get
            {
                return !ApplicationManager.Instance.IsInCollaboration || MultiUserManager.Instance.IsPresenter;
            }
        }

        private void HideGuides()
        {
            _guideLine.gameObject.SetActive(false);
            _offsetLine.gameObject.SetActive(false);
            _offsetIndicator.gameObject.SetActive(false);
            _originIndicator.gameObject.SetActive(false);
            // Reparented back here so the indicator stops following the model root while hidden.
            _originIndicator.parent = transform;
        }
        
        /// <summary>
        /// Polls once per frame until the latest deadline passes.
        /// </summary>
        private IEnumerator HideGuidesWithDelay()
        {
            while (Time.time < _hideTime)
                yield return null;
            
            // Only hide the first time, in case the user presses again
            if (_hideTime > 0)
                HideGuides();

            _isDelayingHide = false;
        }
        
        /// <summary>
        /// Calculate the QR model centre position
        /// </summary>
        /// <param name="modelMeshRoot">Model Root mesh node</param>
        /// <param name="targetPosition">Model QR centre position</param>
        /// <param name="isOffset"></param>
        private void CalculateQRCodeModelPosition(out Transform modelMeshRoot, out Vector3 targetPosition, out bool isOffset)
        {
            //Find the model mesh root
            modelMeshRoot = AssemblyManager.Instance.RootTransform;
            
            //If there is a saved offset from model centre, then use it instead. Thsi is used when the model has internal components with no mesh, as the bounds would be shifted
            //Always use the mesh root, to avoid issues with visibility offsets in CAD files
            if (GetQROffset(out Vector3 offset) && offset != Vector3.zero)
            {
                // The offset is in the model root's local space and is converted to world space.
                isOffset = true;
                targetPosition = modelMeshRoot.TransformPoint(offset);
                VerboseDebug.Log($"[QRCode] CalculateQRCodeModelPosition: offset={offset}", LogType.Log);
            }
            //Else use the centre of the model
            else
            {
                // With no offset, or a zero offset, the target is the model's lower centre.
                bool InLayout = ProductionLayoutManager.Instance != null && ProductionLayoutManager.Instance.HasLayoutLoaded;
                
                isOffset = false;
                if (InLayout)
                {
                    SceneryAssembly sceneryAssembly = modelMeshRoot.GetComponentInParent<SceneryAssembly>();
                    ComponentInstance modelComponent = BaseComponentInstance.EnsureComponentInstance(modelMeshRoot.gameObject, sceneryAssembly.transform);

                    //find the lowest viewable mesh bounds
                    targetPosition = modelComponent.GetLowerCentre();
                }
                else
                {
                    //find the lowest viewable mesh bounds
                    Transform rootTransform = modelMeshRoot.GetComponentInParent<CADModelViewModel>().transform;
                    // Takes the first MeshNodeViewModel found under the root.
                    MeshNodeViewModel firstChild = modelMeshRoot.GetComponentInChildren<MeshNodeViewModel>();
                    if (firstChild != null)
                    {
                        Transform firstChildTransform = firstChild.transform;

                        //Calculate distance between mesh node's centre and the bottom of its bounds, in world space units.
                        float boundsLocalSpaceHeight = Mathf.Abs((firstChildTransform.rotation * firstChild.MeshBounds.extents).y) * firstChildTransform.lossyScale.y;
                        // Half-height: the bounds extents are rotated into world orientation,
                        // their y taken as absolute and scaled by lossy y, and the target lies
                        // that far below the CAD root along its up; e.g. extents y 0.5 with scale
                        // 2 puts it 1 unit down.
                        targetPosition = rootTransform.position - rootTransform.transform.up * boundsLocalSpaceHeight;
                    }
                    else
                    {
                        // Without a mesh node, the CAD root's own position is used.
                        targetPosition = rootTransform.position;
                    }
                }
            }
        }
        
        /// <summary>
        /// Returns false with a zero offset when the property is missing or empty, and otherwise
        /// parses it with ToVector3.
        /// </summary>
        private bool GetQROffset(out Vector3 offset)
        {
            string val = ApplicationManager.Instance.CurrentBaseCADFile.GetProperty(QR_OFFSET);
            if (string.IsNullOrEmpty(val))
            {
                offset = Vector3.zero;
                return false;
            }

            offset = val.ToVector3();
            return true;
        }

        private void SetButtonText()
        {
            // The label matches what the press will do: with CanMoveModel the model is also
            // placed.
            _buttonActionText.text = CanMoveModel ? "Set XR Origin to floor and\nplace Model on QR Code" : "Set XR Origin to floor";
        }

        private void PresenterChangedHandler(bool _) => SetButtonText();

        private void OnEnable()
        {
            SetButtonText();

            // A delayed hide stopped by disabling is resumed.
            if (_isDelayingHide)
                StartCoroutine(HideGuidesWithDelay());

            // Presenter changes relabel the button; the handler is subscribed only in
            // collaboration, and OnDisable removes it under the same check.
            if (ApplicationManager.Instance.IsInCollaboration)
            {
                XR.MultiUserClient.BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterChangedHandler;
            }
        }

        private void OnDisable()
        {
            if (ApplicationManager.Instance.IsInCollaboration)
            {
                XR.MultiUserClient.BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterChangedHandler;
            }
        }
    }
}
