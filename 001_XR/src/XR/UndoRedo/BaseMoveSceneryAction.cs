/*
 * Undoes and redoes a move of a scenery node found by a path string, setting its local position
 * and rotation on a transform looked up through the undo manager. The redo pose is either given at
 * construction or captured from the live transform on the first Undo. Unless a redo pose was
 * supplied, Undo must therefore run before Redo. Both directions look the transform up again and
 * do nothing if it is gone, then refresh its ComponentInstance. NetworkUndoAction sends both poses
 * to a listener unless move actions are being ignored.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.Assembly;
using XR.MultiUserClient;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
	public class BaseMoveSceneryAction : BaseMoveAction
	{
		private readonly string _fullPath;
		protected Vector3 _undoPosition;
		private Quaternion _undoRotation;
		protected Vector3 _redoPosition;
		private Quaternion _redoRotation;
		/// <summary>
		/// False until a redo pose has been captured or supplied; Undo checks it.
		/// </summary>
		private bool _redoEstablished;

		public BaseMoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation)
		{
			_fullPath = fullPath;
			_undoPosition = position;
			_undoRotation = rotation;

			var tf = UndoManager.Instance.GetTransform(_fullPath);
			if (tf != null && tf.gameObject != null)
			{
				var node = AssemblyDictionary.Instance.GetNode(tf);
				if (node == null)
				{
					// Falls back to the parent when the transform itself has no dictionary node.
					node = AssemblyDictionary.Instance.GetNode(tf.parent);
				}

				if (node != null)
				{
					DetailText = "Scenery: " + node.Name;
				}
			}

			if (DetailText == null)
			{
				// Uses the text after the last '|', so "A|B|Pump" gives "Pump"; with no '|',
				// LastIndexOf returns -1 and the whole path is used.
				DetailText = "Scenery: " + _fullPath.Substring(_fullPath.LastIndexOf('|') + 1, _fullPath.Length - (_fullPath.LastIndexOf('|') + 1));
			}
		}

		public BaseMoveSceneryAction(string fullPath, Vector3 position, Quaternion rotation, Vector3 redoPosition,
			Quaternion redoRotation)
			: this(fullPath, position, rotation)
		{
			_redoPosition = redoPosition;
			_redoRotation = redoRotation;
			_redoEstablished = true;
		}

		public override string DetailText { get; }

		public override Task Undo()
		{
			if (_redoEstablished == false)
			{
				// Captures the current pose before reverting, so Redo can return to it.
				SetRedoPosition();
			}

			var tf = UndoManager.Instance.GetTransform(_fullPath);
			if (tf != null && tf.gameObject != null)
			{
				tf.SetLocalPositionAndRotation(_undoPosition, _undoRotation);
				if (tf.TryGetComponent(out ComponentInstance componentInstance))
				{
					componentInstance.UpdateTransform();
				}
			}

			return Task.CompletedTask;
		}

		public override Task Redo()
		{
			var tf = UndoManager.Instance.GetTransform(_fullPath);
			if (tf != null && tf.gameObject != null)
			{
				tf.SetLocalPositionAndRotation(_redoPosition, _redoRotation);

				if (tf.TryGetComponent(out ComponentInstance componentInstance) == false)
				{
					// Unlike Undo, Redo creates a missing ComponentInstance under the enclosing
					// SceneryAssembly before updating it.
					var layoutParent = tf.GetComponentInParent<SceneryAssembly>().transform;
					componentInstance = BaseComponentInstance.EnsureComponentInstance(tf.gameObject, layoutParent);
				}

				componentInstance.UpdateTransform();
			}

			return Task.CompletedTask;
		}

		public override void SetRedoPosition()
		{
			var tf = UndoManager.Instance.GetTransform(_fullPath);
			if (tf != null && tf.gameObject != null)
			{
				_redoPosition = tf.localPosition;
				_redoRotation = tf.localRotation;
			}
			// The flag is set even when the transform is not found, so the capture is not retried.
			_redoEstablished = true;
		}

		public void SetRedoPosition(Vector3 position, Quaternion rotation)
		{
			_redoPosition = position;
			_redoRotation = rotation;
			_redoEstablished = true;
		}

		public override void NetworkUndoAction(IUndoActionListener undoActionListener)
		{
			if (NetworkUndoActionBlocked == true)
			{
				Debug.LogWarning($"NetworkUndoAction for {GetType()} was called when NetworkUndoAction is blocked");
				return;
			}

			undoActionListener.MoveScenery(_fullPath, _undoPosition, _undoRotation, _redoPosition, _redoRotation);
		}

		public override BaseMoveAction Clone()
		{
			// The clone carries only the undo pose; its redo pose is captured again later.
			return new MoveSceneryAction(_fullPath, _undoPosition, _undoRotation);
		}
	}
}
