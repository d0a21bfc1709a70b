/*
 * Records a move or rotation of one instance as two local poses: one to return to on Undo and one
 * to reapply on Redo. The redo pose comes from the second constructor or a setter. If neither
 * supplied it, the first Undo reads it from the live transform before putting the undo pose back.
 * Both directions find the transform through UndoManager by instance id, set its local position
 * and rotation, and refresh any ComponentInstance on it. NetworkUndoAction passes both poses to a
 * listener.
 */
using XR.MultiUserClient;
using XR.ProductionLayout;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	public class MoveActionBase : BaseMoveAction
	{
		protected readonly int _instanceId;
		private Vector3 _undoPosition;
		private Quaternion _undoRotation;
		private Vector3 _redoPosition;
		private Quaternion _redoRotation;
		private bool _redoEstablished;

		public MoveActionBase(int instanceId, Vector3 position, Quaternion rotation)
		{
			_instanceId = instanceId;
			_undoPosition = position;
			_undoRotation = rotation;

            // Builds the label from the assembly node's DisplayName. It falls back to the parent's
            // node, then to the GameObject name, and to "Instance <id>" when there is no
            // component.
            var component = BaseComponentManagerBase.Instance.GetComponentForInstance(_instanceId);
            if (component != null)
            {
                var assemblyNode = Assembly.AssemblyDictionary.Instance.GetNode(component.transform);
                // if there is no assembly node ref directly on this component, it might be an aggregation line, so let's go check the parent
                if (assemblyNode == null)
                {
                    assemblyNode = Assembly.AssemblyDictionary.Instance.GetNode(component.transform.parent);
                    DetailText = assemblyNode != null ? assemblyNode.DisplayName : component.name;
                    return;
                }
                DetailText = assemblyNode.DisplayName;
            }
            else
            {
                DetailText = $"Instance {_instanceId}";
            }
        }

		public MoveActionBase(int instanceId, Vector3 position, Quaternion rotation, Vector3 redoPosition, Quaternion redoRotation)
			: this(instanceId, position, rotation)
		{
			_redoPosition = redoPosition;
			_redoRotation = redoRotation;
			_redoEstablished = true;
		}

		/// <summary>
		/// Only positions are compared, using Unity's approximate Vector3 equality. Equal undo and
		/// redo positions give "Rotate" and anything else gives "Move". Until a redo pose is set,
		/// _redoPosition is zero, so a move from the origin is labelled "Rotate".
		/// </summary>
		public override string ShortDescription => _undoPosition != _redoPosition ? "Move" : "Rotate";

		public override string DetailText { get; }

		/// <summary>
		/// Undo the move transform action
		/// </summary>
		public override Task Undo()
		{
			// The redo pose is read before the undo pose overwrites the transform. Once set, later
			// undos reuse it instead of reading it again.
			if (!_redoEstablished)
				SetRedoPosition();

			var transform = UndoManager.Instance.GetTransform(_instanceId);
			// When the transform is missing, nothing is changed, but the task still completes
			// normally.
			if (transform != null && transform.gameObject != null)
			{
				transform.SetLocalPositionAndRotation(_undoPosition, _undoRotation);
				if (transform.TryGetComponent(out ComponentInstance instance))
				{
					instance.UpdateTransform();
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Redo the move transform action
		/// </summary>
		public override Task Redo()
		{
			var transform = UndoManager.Instance.GetTransform(_instanceId);
			if (transform != null && transform.gameObject != null)
			{
				transform.SetLocalPositionAndRotation(_redoPosition, _redoRotation);
				if (transform.TryGetComponent(out ComponentInstance instance))
				{
					instance.UpdateTransform();
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Updates the redo position as the current position
		/// </summary>
		public override void SetRedoPosition()
		{
			var transform = UndoManager.Instance.GetTransform(_instanceId);
			if (transform != null && transform.gameObject != null)
			{
				_redoPosition = transform.localPosition;
				_redoRotation = transform.localRotation;
			}
			// The flag is set even when no transform was found, in which case the redo pose keeps
			// its earlier values. Those are the defaults if nothing was set before.
			_redoEstablished = true;
		}

		/// <summary>
		/// Set the redo position to the given position
		/// </summary>
		public void SetRedoPosition(Vector3 position, Quaternion rotation)
		{
			_redoPosition = position;
			_redoRotation = rotation;
			_redoEstablished = true;
		}

		public override void NetworkUndoAction(IUndoActionListener undoActionListener)
		{
			// While blocked, it only logs a warning and the listener is not called.
			if (NetworkUndoActionBlocked)
			{
				Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
				return;
			}
			undoActionListener.Move(_instanceId, _undoPosition, _undoRotation, _redoPosition, _redoRotation);
		}

		/// <summary>
		/// Override for the clone method to define a clone of the move action
		/// </summary>
		public override BaseMoveAction Clone()
		{
			// The clone gets only the undo pose, so its redo pose must be supplied again or
			// captured later.
			return new MoveAction(_instanceId, _undoPosition, _undoRotation);
		}
	}
}
