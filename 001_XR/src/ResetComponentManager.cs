using Solrelia.OpenXR;
using Solrelia.Minimap;
using UnityEngine;
using XR.External;
using XR.ProductionLayout;
using XR.UndoRedo;

/// <summary>
/// Script responsible for functionality pertaining to resetting a specific aspect of a
/// <see cref="XR.ProductionLayout.ComponentInstance"/>'s transform.
/// </summary>
public class ResetComponentManager : MonoBehaviour
{
    private ResetComponentMode _mode;
    private ComponentManager _compManager;
    private GestureManager _gestureManager;

    // Used to determine whether a rotation reset to the model's axis rotation would have any effect.
    private const float APPROX_ONE = 0.9999999f;

    private bool _initialised;
    private bool _actionsSubscribed;

    public static ResetComponentManager Instance { get; private set; }

    public ResetComponentMode Mode => _mode;

    /// <summary> Find the relevant system references and prepare this manager for listening for gestures. </summary>
    public void Initialise()
    {
        // References are fetched only once, but every call resets the mode to orientation.
        if (!_initialised)
        {
            _compManager = BaseComponentManagerBase.Instance;
            _gestureManager = GestureManager.Instance;

            Instance = this;

            _initialised = true;
        }

        _mode = ResetComponentMode.ResetOrientation; // Default mode.
    }

    /// <summary> Tell this class to 'Reorient' the next component ray-ed at, and be listening for the NEXT trigger press only. </summary>
    public void SetToListenForGesture()
    {
        // The flag stops duplicate subscriptions, which would run a reset several times per
        // trigger press.
        if (_actionsSubscribed)
        {
            return;
        }

        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed += ReorientComponent;
        _actionsSubscribed = true;
    }

    /// <summary> Tell this class to stop listening for trigger gestures for the next component. </summary>
    public void NoLongerListenForGesture()
    {
        if (!_actionsSubscribed)
        {
            return;
        }

        _gestureManager.PrimaryControllerGestureHandler.TriggerPressed -= ReorientComponent;
        _actionsSubscribed = false;
    }

    /// <summary> Update class to specify WHAT transform component of a component instance should be reset. </summary>
    public void SetMode(ResetComponentMode mode)
    {
        _mode = mode;
    }

    /// <summary>
    /// Reset the specified transform component a component instance via its quaternion.
    /// </summary>
    private async void ReorientComponent()
    {
        if (GazeManager.Instance.PointerRay.IsOnUI) // Return, since the object is likely under a UI Window element.
        {
            return;
        }

        GameObject focusedObject = GazeManager.Instance.PointerRay.FocusedObject;

        if (focusedObject == null)
        {
            return;
        }

        ComponentInstance compInstance = focusedObject.GetComponentInParent<ComponentInstance>();

        if (compInstance == null)
        {
            return;
        }

        // Determine if the RESET operation is valid.
        var isNotOrientationReset = compInstance.transform.localRotation != compInstance.OriginalRotation;
        var isNotPositionReset = compInstance.transform.localPosition != compInstance.OriginalPosition;

        bool validReset = false;

        switch (_mode)
        {
            case ResetComponentMode.ResetOrientation:
                validReset = isNotOrientationReset;
                break;
            case ResetComponentMode.ResetPosition:
                validReset = isNotPositionReset;
                break;
            case ResetComponentMode.ResetOrientationAndPosition:
                validReset = isNotOrientationReset || isNotPositionReset;
                break;
        }

        BaseMoveAction transformAction;

        // If it's a scenery component, move/rotate component and do actions
        if (focusedObject.GetComponentInParent<SceneryAssembly>())
        {
            // Can't undo to nothing so don't save redo/undo for a reset with no effect (original position or rotation is the same)
            if (!validReset)
            {
                return;
            }

            // Current position and rotation is now old one in undo action (redo)
            UndoRedoModelStruct undoRedoActionInputInfo = new UndoRedoModelStruct
            {
                _instanceID = compInstance.InstanceId,
                _undoPositions = new Vector3[1],
                _undoRotations = new Quaternion[1],
                _redoPositions = new Vector3[1],
                _redoRotations = new Quaternion[1]
            };
            undoRedoActionInputInfo._undoPositions[0] = compInstance.transform.localPosition;
            undoRedoActionInputInfo._undoRotations[0] = compInstance.transform.localRotation;

            if (_mode == ResetComponentMode.ResetOrientation)
            {
                // Don't use the TransformActionOperator here for registering transforms, as otherwise it will send multiple transform actions to the server.
                compInstance.ResetSceneryRotation(false);
            }
            else if (_mode == ResetComponentMode.ResetPosition)
            {
                compInstance.ResetSceneryPosition();
            }
            else if (_mode == ResetComponentMode.ResetOrientationAndPosition)
            {
                compInstance.ResetSceneryPositionAndRotation();
            }

            // New position and rotation is what it was changed to - error if not saved and want to redo (I.e. redo does nothing)
            undoRedoActionInputInfo._redoPositions[0] = compInstance.transform.localPosition;
            undoRedoActionInputInfo._redoRotations[0] = compInstance.transform.localRotation;

            transformAction = new MultiModelMoveAction(new UndoRedoModelStruct[] { undoRedoActionInputInfo }, true);

            if (ApplicationManager.Instance.UndoActionListener != null)
            {
                transformAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
            }

            UndoManager.Instance.Add(transformAction);

            // Update minimap view to show new position of component instance
            MinimapManager.Instance.UpdateMapRender();
        }
        else
        {
            LayoutComponent layoutData = _compManager.GetLayoutData(compInstance.gameObject);

            // Assets in movable configuration have been loaded from the library models
            if (layoutData == null || layoutData.Type == ComponentType.Movable)
            {
                // Movable or unlisted assets also count as changed when their rotation differs
                // from the CAD axis rotation, even if it equals OriginalRotation.
                var cadFile = await BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(compInstance.ModelId);

                // set up whether a valid reset can be activated of the reset rotation quaternion
                validReset = validReset || (_mode == ResetComponentMode.ResetOrientation || _mode == ResetComponentMode.ResetOrientationAndPosition)
                    && (cadFile != null && Mathf.Abs(Quaternion.Dot(compInstance.transform.localRotation, cadFile.AxisRotation)) < APPROX_ONE);

                // Can't undo to nothing so don't save redo/undo for a reset with no effect (original rotation is the same)
                if (!validReset)
                {
                    return;
                }
                  
                // Current position and rotation is now old one in undo action (redo)
                UndoRedoModelStruct undoRedoActionInputInfo = new UndoRedoModelStruct
                {
                    _instanceID = compInstance.InstanceId,
                    _undoPositions = new Vector3[1],
                    _undoRotations = new Quaternion[1],
                    _redoPositions = new Vector3[1],
                    _redoRotations = new Quaternion[1]
                };
                undoRedoActionInputInfo._undoPositions[0] = compInstance.transform.localPosition;
                undoRedoActionInputInfo._undoRotations[0] = compInstance.transform.localRotation;

                // With CAD data, an orientation reset goes to the CAD axis rotation and the layout
                // entry is marked Moved; without it, the stored originals are used.
                if (cadFile != null)
                {
                    if (_mode == ResetComponentMode.ResetOrientation)
                    {
                        compInstance.transform.localRotation = cadFile.AxisRotation;
                    }
                    else if (_mode == ResetComponentMode.ResetPosition)
                    {
                        compInstance.ResetPosition();
                    }
                    else if (_mode == ResetComponentMode.ResetOrientationAndPosition)
                    {
                        compInstance.ResetOriginalPositionRotation();
                    }

                    // Indicate this object as moved/changed
                    LayoutComponent currentLayoutData = _compManager.GetLayoutData(compInstance.gameObject);

                    if (currentLayoutData != null)
                    {
                        currentLayoutData.Status = ComponentStatus.Moved;
                    }

                    // Update background bounding boxes if sensors or pest
                    compInstance.UpdateTransform();
                }
                else
                {
                    if (_mode == ResetComponentMode.ResetOrientation)
                    {
                        compInstance.ResetRotation();
                    }
                    else if (_mode == ResetComponentMode.ResetPosition)
                    {
                        compInstance.ResetPosition();
                    }
                    else if (_mode == ResetComponentMode.ResetOrientationAndPosition)
                    {
                        compInstance.ResetOriginalPositionRotation();
                    }
                }

                // New position and rotation is what it was changed to - error if not saved and want to redo (I.e. redo does nothing)
                undoRedoActionInputInfo._redoPositions[0] = compInstance.transform.localPosition;
                undoRedoActionInputInfo._redoRotations[0] = compInstance.transform.localRotation;

                transformAction = new MultiModelMoveAction(new UndoRedoModelStruct[] { undoRedoActionInputInfo }, true);

                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    transformAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }

                UndoManager.Instance.Add(transformAction);

                // Update minimap view to show new position of component instance
                MinimapManager.Instance.UpdateMapRender();
            }
        }
    }
}
