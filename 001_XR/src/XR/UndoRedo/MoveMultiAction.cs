/*
 * Records a move of every transform that UndoManager returns for one instance id. Positions and
 * rotations are kept in parallel arrays, and index i belongs to transform i. The constructors copy
 * the arrays element by element, so later changes to the caller's arrays do not alter this record.
 * The redo arrays come from the constructor or setter, or are read from the live transforms on the
 * first Undo. Undo and Redo apply the pose at each index to its transform and refresh any
 * ComponentInstance on it.
 */
using XR.MultiUserClient;
using XR.ProductionLayout;
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.UndoRedo
{
	public class MoveMultiAction : BaseMoveAction
	{
		private readonly int _instanceId;
		private readonly Vector3[] _undoPositions;
		private readonly Quaternion[] _undoRotations;
		private readonly Vector3[] _redoPositions;
		private readonly Quaternion[] _redoRotations;
		private bool _redoEstablished;

		public MoveMultiAction(int instanceId, Vector3[] positions, Quaternion[] rotations)
		{
			// The length of positions sizes all four arrays. For example, with 3 positions,
			// rotations needs at least 3 entries or the copy throws IndexOutOfRangeException.
			var length = positions.Length;
			_instanceId = instanceId;
			_undoPositions = new Vector3[length];
			_undoRotations = new Quaternion[length];
			_redoPositions = new Vector3[length];
			_redoRotations = new Quaternion[length];

			for (var i = 0; i < length; ++i)
			{
				_undoPositions[i] = positions[i];
				_undoRotations[i] = rotations[i];
			}
		}

		public MoveMultiAction(int instanceId, Vector3[] positions, Quaternion[] rotations, Vector3[] redoPositions, Quaternion[] redoRotations)
			: this(instanceId, positions, rotations)
		{
			// Only positions.Length redo entries are copied, so redoPositions and redoRotations
			// must be at least that long.
			var length = positions.Length;

			for (var i = 0; i < length; ++i)
			{
				_redoPositions[i] = redoPositions[i];
				_redoRotations[i] = redoRotations[i];
			}
			_redoEstablished = true;
		}

		/// <summary>
		/// Item1 and Item2 are the undo positions and rotations. Item3 and Item4 are the redo
		/// positions and rotations.
		/// </summary>
		public MoveMultiAction(int instanceId, ValueTuple<Vector3[], Quaternion[], Vector3[], Quaternion[]> value)
			: this(instanceId, value.Item1, value.Item2, value.Item3, value.Item4)
		{
		}

		public override string DetailText => $"Moving {_undoPositions.Length} items";

		/// <summary>
		/// Undo the multi move transform action
		/// </summary>
		public override Task Undo()
		{
			if (!_redoEstablished)
				SetRedoPosition();

			var transforms = UndoManager.Instance.GetTransforms(_instanceId);
			// The loop is bounded by the transforms returned now, while index i reads the stored
			// arrays. GetTransforms must therefore return no more transforms than were recorded.
			// Null entries are skipped.
			var length = transforms.Length;

			for (var i = 0; i < length; ++i)
			{
				if (transforms[i] != null && transforms[i].gameObject != null)
				{
					transforms[i].SetLocalPositionAndRotation(_undoPositions[i], _undoRotations[i]);
					if (transforms[i].TryGetComponent(out ComponentInstance instance))
					{
						instance.UpdateTransform();
					}
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Redo the multi move transform action
		/// </summary>
		public override Task Redo()
		{
			var transforms = UndoManager.Instance.GetTransforms(_instanceId);
			var length = transforms.Length;

			for (var i = 0; i < length; ++i)
			{
				if (transforms[i] != null && transforms[i].gameObject != null)
				{
					transforms[i].SetLocalPositionAndRotation(_redoPositions[i], _redoRotations[i]);
					if (transforms[i].TryGetComponent(out ComponentInstance instance))
					{
						instance.UpdateTransform();
					}
				}
			}
			return Task.CompletedTask;
		}

		/// <summary>
		/// Change the redo position to the current position
		/// </summary>
		public override void SetRedoPosition()
		{
			// Where a transform is missing, that index keeps its earlier redo values, and the flag
			// is still set.
			var transforms = UndoManager.Instance.GetTransforms(_instanceId);
			var length = transforms.Length;

			for (var i = 0; i < length; ++i)
			{
				if (transforms[i] != null && transforms[i].gameObject != null)
				{
					_redoPositions[i] = transforms[i].localPosition;
					_redoRotations[i] = transforms[i].localRotation;
				}
			}

			_redoEstablished = true;
		}

		public void SetRedoPosition(Vector3[] positions, Quaternion[] rotations)
		{
			// Same length rule as the constructor: the stored arrays must hold at least
			// positions.Length entries.
			var length = positions.Length;
			for (var i = 0; i < length; ++i)
			{
				_redoPositions[i] = positions[i];
				_redoRotations[i] = rotations[i];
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
			// The count is sent explicitly as the length of the undo array.
			undoActionListener.MoveMulti(_instanceId, _undoPositions.Length, _undoPositions, _undoRotations, _redoPositions, _redoRotations);
		}

		public override BaseMoveAction Clone()
		{
			// The clone gets only the undo arrays, which the constructor copies again; its redo
			// arrays start at default values.
			return new MoveMultiAction(_instanceId, _undoPositions, _undoRotations);
		}
	}
}
