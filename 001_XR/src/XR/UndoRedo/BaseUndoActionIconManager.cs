/*
 * Supplies the icon shown for an undo action in the history UI. Sprites are assigned in the
 * Inspector on a scene component, which registers itself as a static instance in Awake so that the
 * static GetSprite can reach it. A type switch picks the sprite from the runtime type of the
 * action, and subclasses can override that lookup.
 */
using UnityEngine;

namespace XR.UndoRedo
{
    public class BaseUndoActionIconManager : MonoBehaviour
    {
        /// <summary>
        /// Each field is set in the Inspector; any field left empty makes its matching actions get
        /// a null sprite.
        /// </summary>
        [Header("Layout Actions")]
        [SerializeField] private Sprite _addComponentIcon;
        [SerializeField] private Sprite _addPointCloudIcon;
        [SerializeField] private Sprite _addManikinIcon;
        [SerializeField] private Sprite _deleteComponentIcon;
        [SerializeField] private Sprite _deletePointCloudIcon;
        [SerializeField] private Sprite _deleteManikinIcon;
        [SerializeField] private Sprite _moveComponentIcon;
        [SerializeField] private Sprite _alignIcon;
        [SerializeField] private Sprite _groupComponentIcon;
        [SerializeField] private Sprite _ungroupComponentIcon;
        [SerializeField] private Sprite _lockComponentIcon;
        [SerializeField] private Sprite _unlockComponentIcon;

        [Header("Manipulation Actions")]
        [SerializeField] private Sprite _manipulateIcon;
        [SerializeField] private Sprite _viewIcon;
        [SerializeField] private Sprite _moveIcon;
        [SerializeField] private Sprite _translateIcon;
        [SerializeField] private Sprite _rotateIcon;
        [SerializeField] private Sprite _revolveIcon;
        [SerializeField] private Sprite _scaleIcon;
        [SerializeField] private Sprite _dropIcon;
        [SerializeField] private Sprite _fullScaleIcon;
        [SerializeField] private Sprite _resetPositionIcon;
        [SerializeField] private Sprite _resetRotationIcon;
        [SerializeField] private Sprite _resetScaleIcon;
        [SerializeField] private Sprite _resetIcon;

        [Header("Measurements")]
        [SerializeField] private Sprite _pointToPointIcon;
        [SerializeField] private Sprite _pointToFloorIcon;
        [SerializeField] private Sprite _positionIcon;
        [SerializeField] private Sprite _offsetIcon;
        [SerializeField] private Sprite _deleteAllIcon;

        [Header("Materials")]
        [SerializeField] private Sprite _changeMaterialIcon;
        [SerializeField] private Sprite _resetAllMaterialsIcon;

        [Header("Outlines")]
        [SerializeField] private Sprite _outlineIcon;
        [SerializeField] private Sprite _outlineColourIcon;

        [Header("Hide/Show")]
        [SerializeField] private Sprite _hideIcon;
        [SerializeField] private Sprite _showIcon;
        [SerializeField] private Sprite _showAllIcon;

        [Header("Tools")]
        [SerializeField] private Sprite _toolLineAddIcon;
        [SerializeField] private Sprite _toolLineEraseIcon;
        [SerializeField] private Sprite _toolLineEraseAllIcon;

        /// <summary>
        /// The most recent instance to run Awake; the static GetSprite reads through it.
        /// </summary>
        private static BaseUndoActionIconManager _instance;

        /// <summary>
        /// Needs an instance that has run Awake. With none registered, _instance is null and the
        /// call throws rather than returning null.
        /// </summary>
        public static Sprite GetSprite(IUndoAction action)
        {
            return _instance.GetIconForUndoAction(action);
        }

        /// <summary>
        /// Virtual, so a derived manager can replace or extend the mapping.
        /// </summary>
        protected virtual Sprite GetIconForUndoAction(IUndoAction action)
        {
            // Arms are tried from top to bottom, and a type pattern also matches derived types, so
            // a type must be listed before any base it derives from. For example,
            // BaseMultiModelMoveAction matches BaseMoveAction and gets the move-component icon.
            // The add and delete variants of a measurement share one icon, as do the single and
            // group outline actions. Any unlisted type yields null.
            return action switch
            {
                AddAction _ => _addComponentIcon,
                AddPointCloudAction _ => _addPointCloudIcon,
                AddPosedAction _ => _addManikinIcon,
                DeleteAction _ => _deleteComponentIcon,
                DeletePointCloudAction _ => _deletePointCloudIcon,
                DeletePosedAction _ => _deleteManikinIcon,
                AlignmentAction _ => _alignIcon,
                BaseMoveAction _ => _moveComponentIcon,
                GroupingAction _ => _groupComponentIcon,
                UngroupAction _ => _ungroupComponentIcon,
                LockAction _ => _lockComponentIcon,
                UnlockAction _ => _unlockComponentIcon,

                VisualisationManipulateAction _ => _manipulateIcon,
                VisualisationViewAction _ => _viewIcon,
                VisualisationMoveAction _ => _moveIcon,
                VisualisationTranslateAction _ => _translateIcon,
                VisualisationRevolveAction _ => _revolveIcon,
                VisualisationRotateAction _ => _rotateIcon,
                VisualisationScaleAction _ => _scaleIcon,
                VisualisationDropAction _ => _dropIcon,
                VisualisationFullScaleAction _ => _fullScaleIcon,
                VisualisationResetPositionAction _ => _resetPositionIcon,
                VisualisationResetRotationAction _ => _resetRotationIcon,
                VisualisationResetScaleAction _ => _resetScaleIcon,
                VisualisationResetAction _ => _resetIcon,

                MeasureAddOffsetAction _ => _offsetIcon,
                MeasureAddPointToFloorAction _ => _pointToFloorIcon,
                MeasureAddPointToPointAction _ => _pointToPointIcon,
                MeasureAddPositionAction _ => _positionIcon,
                MeasureDeleteOffsetAction _ => _offsetIcon,
                MeasureDeletePointToFloorAction _ => _pointToFloorIcon,
                MeasureDeletePointToPointAction _ => _pointToPointIcon,
                MeasureDeletePositionAction _ => _positionIcon,
                MeasureDeleteAllAction _ => _deleteAllIcon,

                MaterialChangeAction _ => _changeMaterialIcon,
                MaterialResetAllAction _ => _resetAllMaterialsIcon,

                OutlineToggleAction _ => _outlineIcon,
                OutlineColourAction _ => _outlineColourIcon,
                OutlineGroupToggleAction _ => _outlineIcon,
                OutlineGroupColourAction _ => _outlineColourIcon,

                HideAction _ => _hideIcon,
                ShowAction _ => _showIcon,
                ShowAllAction _ => _showAllIcon,

                ToolLineAddAction _ => _toolLineAddIcon,
                ToolLineEraseAction _ => _toolLineEraseIcon,
                ToolLineEraseAllAction _ => _toolLineEraseAllIcon,

                _ => null
            };
        }

        private void Awake()
        {
            // A later Awake replaces an earlier registration, so when there are several instances
            // the last one awakened serves every lookup.
            _instance = this;
        }

        private void OnDestroy()
        {
            // Clears the registration only while it still points here, so destroying an older
            // instance does not unregister a newer one.
            if (_instance == this)
            {
                _instance = null;
            }
        }
    }
}
