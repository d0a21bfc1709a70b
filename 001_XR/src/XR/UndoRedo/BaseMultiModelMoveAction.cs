/*
 * Moves one or more placed components as a single undoable step, and can replay or broadcast that
 * step. The constructor registers each instance's transform with UndoManager. Undo and Redo then
 * fetch the transforms back by instance ID, apply the stored local pose at the matching index and
 * refresh each ComponentInstance they touch. Redo poses come in through the constructor flag or
 * SetRedoPosition, or else are captured from the scene on the first Undo; _redoEstablished records
 * that they exist. NetworkUndoAction packs one pose pair per model into parallel arrays and hands
 * them to an overridable sender.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.ProductionLayout;
using XR.Assembly;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
    public class BaseMultiModelMoveAction : BaseMoveAction
    {
        /// <summary>
        /// Per-model data: an instance ID plus parallel undo and redo position and rotation arrays,
        /// indexed the same way as the transforms UndoManager returns for that ID.
        /// </summary>
        private readonly UndoRedoModelStruct[] _modelStructs;
        private readonly ComponentManager _componentManager;
        /// <summary>
        /// True once redo poses are known. While it is false, the first Undo snapshots the current
        /// scene poses as the redo state before reverting.
        /// </summary>
        private bool _redoEstablished;

        public BaseMultiModelMoveAction(UndoRedoModelStruct[] modelStructs, bool redoIncluded = false)
        {
            _modelStructs = modelStructs;

            _componentManager = BaseComponentManagerBase.Instance;

            // Record the transforms of the instances
            for (int i = 0; i < modelStructs.Length; ++i)
            {
                // Instances that cannot be found are skipped without error, and nothing is
                // registered for their ID here.
                var instance = _componentManager.GetComponentForInstance(modelStructs[i]._instanceID);

                if (instance != null)
                {
                    UndoManager.Instance.SetTransform(modelStructs[i]._instanceID, instance.transform);
                }
            }

            // Build a suitable description
            if (_modelStructs.Length == 1)
            {
                var componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(_modelStructs[0]._instanceID);

                if (componentInstance != null)
                {
                    // Prefers the assembly node of the instance itself, then that of its parent,
                    // for a readable name; with neither, the GameObject name is used.
                    var cadNode = AssemblyDictionary.Instance.GetNode(componentInstance.transform) ?? AssemblyDictionary.Instance.GetNode(componentInstance.transform.parent);

                    DetailText = cadNode != null ? cadNode.DisplayName : componentInstance.name;
                }
                else
                {
                    DetailText = $"Instance {_modelStructs[0]._instanceID}";
                }
            }
            else
            {
                // For example, three models give "Move 3 items".
                DetailText = $"Move {_modelStructs.Length} items";
            }

            // Passing true tells Undo that the struct arrays already hold the redo poses, so it
            // must not overwrite them from the scene.
            _redoEstablished = redoIncluded;
        }

        public override Task Redo()
        {
            foreach (var modelStruct in _modelStructs)
            {
                var instanceTransforms = UndoManager.Instance.GetTransforms(modelStruct._instanceID);
                for (int i = 0, count = instanceTransforms.Length; i < count; ++i)
                {
                    // Unity's overloaded null check also catches destroyed objects, so deleted
                    // transforms are skipped while the index stays aligned with the pose arrays.
                    if (instanceTransforms[i] == null || instanceTransforms[i].gameObject == null)
                    {
                        continue;
                    }

                    instanceTransforms[i].SetLocalPositionAndRotation(
                        modelStruct._redoPositions[i],
                        modelStruct._redoRotations[i]);
                    // Only transforms that carry a ComponentInstance get UpdateInstance; other
                    // transforms are moved but not refreshed.
                    if (instanceTransforms[i].TryGetComponent<ComponentInstance>(out var componentInstance))
                    {
                        UpdateInstance(componentInstance);
                    }
                }
            }

            return Task.CompletedTask;
        }

        public override string DetailText { get; }

        public override Task Undo()
        {
            // Saves the post-move pose before it is overwritten, so a later Redo has something to
            // restore. This happens only once, because SetRedoPosition sets the flag.
            if (!_redoEstablished)
            {
                SetRedoPosition();
            }


            // Go back to the undo position
            foreach (var modelStruct in _modelStructs)
            {
                var instanceTransforms = UndoManager.Instance.GetTransforms(modelStruct._instanceID);
                for (int i = 0, count = instanceTransforms.Length; i < count; ++i)
                {
                    if (instanceTransforms[i] == null || instanceTransforms[i].gameObject == null)
                    {
                        continue;
                    }

                    instanceTransforms[i].SetLocalPositionAndRotation(
                        modelStruct._undoPositions[i],
                        modelStruct._undoRotations[i]);
                    if (instanceTransforms[i].TryGetComponent<ComponentInstance>(out var componentInstance))
                    {
                        UpdateInstance(componentInstance);
                    }
                }
            }

            return Task.CompletedTask;
        }

        public override void SetRedoPosition()
        {
            foreach (var modelStruct in _modelStructs)
            {
                var instanceTransforms = UndoManager.Instance.GetTransforms(modelStruct._instanceID);
                for (int i = 0, count = instanceTransforms.Length; i < count; ++i)
                {
                    if (instanceTransforms[i] == null || instanceTransforms[i].gameObject == null)
                    {
                        continue;
                    }

                    // Writes into the arrays held by the struct, so later Redo calls and network
                    // sends read these values.
                    modelStruct._redoPositions[i] = instanceTransforms[i].localPosition;
                    modelStruct._redoRotations[i] = instanceTransforms[i].localRotation;
                }
            }
            _redoEstablished = true;

        }

        /// <summary>
        /// Pairs models by array position, not by instance ID: entry i of the argument supplies the
        /// redo pose for model i, and its first pose is copied to every live transform of that
        /// model. The argument needs at least as many entries as this action has models.
        /// </summary>
        public void SetRedoPosition(UndoRedoModelStruct[] modelStructs)
        {
            for (int i = 0; i < _modelStructs.Length; ++i)
            {
                var instanceTransforms = UndoManager.Instance.GetTransforms(_modelStructs[i]._instanceID);
                for (int j = 0, count = instanceTransforms.Length; j < count; ++j)
                {
                    if (instanceTransforms[j] == null || instanceTransforms[j].gameObject == null)
                    {
                        continue;
                    }

                    _modelStructs[i]._redoPositions[j] = modelStructs[i]._redoPositions[0];
                    _modelStructs[i]._redoRotations[j] = modelStructs[i]._redoRotations[0];
                }
            }
            _redoEstablished = true;
        }

        public override void NetworkUndoAction(IUndoActionListener undoActionListener)
        {
            if (NetworkUndoActionBlocked)
            {
                Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
                return;
            }

            // Only the first pose of each model is packed, and index i in every array describes
            // the same model.
            int[] instanceIDs = new int[_modelStructs.Length];
            Vector3[] undoPositions = new Vector3[_modelStructs.Length];
            Quaternion[] undoRotations = new Quaternion[_modelStructs.Length];
            Vector3[] redoPositions = new Vector3[_modelStructs.Length];
            Quaternion[] redoRotations = new Quaternion[_modelStructs.Length];

            for (int i = 0; i < _modelStructs.Length; ++i)
            {
                instanceIDs[i] = _modelStructs[i]._instanceID;
                undoPositions[i] = _modelStructs[i]._undoPositions[0];
                undoRotations[i] = _modelStructs[i]._undoRotations[0];
                redoPositions[i] = _modelStructs[i]._redoPositions[0];
                redoRotations[i] = _modelStructs[i]._redoRotations[0];
            }

            SendNetworkCommand(undoActionListener, _modelStructs.Length, instanceIDs, undoPositions, undoRotations, redoPositions, redoRotations);
        }
        
        /// <summary>
        /// Passes the same _modelStructs array reference rather than a copy, with false as the redo
        /// flag.
        /// </summary>
        public override BaseMoveAction Clone()
        {
            return new MultiModelMoveAction(_modelStructs, false);
        }

        /// <summary>
        /// Overridable hook that runs after each transform is moved; the default asks the instance
        /// to refresh from its transform.
        /// </summary>
        protected virtual void UpdateInstance(ComponentInstance instance)
        {
            instance.UpdateTransform();
        }

        /// <summary>
        /// Overridable transport; the default forwards the packed arrays to the listener's
        /// MultiModelMove.
        /// </summary>
        protected virtual void SendNetworkCommand(
            IUndoActionListener undoActionListener,
            int count,
            int[] instanceIDs,
            Vector3[] undoPositions,
            Quaternion[] undoRotations,
            Vector3[] redoPositions,
            Quaternion[] redoRotations
        )
        {
            undoActionListener.MultiModelMove(_modelStructs.Length, instanceIDs, undoPositions, undoRotations, redoPositions, redoRotations);
        }
    }
}
