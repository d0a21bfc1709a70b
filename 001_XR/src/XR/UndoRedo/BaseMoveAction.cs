/*
 * Abstract base for move undo actions that supplies the "Move" label, a check against the undo
 * manager's ignore flag, and the redo-capture, network broadcast and clone contracts.
 */
using UnityEngine;
using XR.MultiUserClient;

namespace XR.UndoRedo
{
	public abstract class BaseMoveAction : BaseUndoAction, INetworkCaller
	{
		public override string ShortDescription
		{
			get { return "Move"; }
		}

		protected bool NetworkUndoActionBlocked
		{
			get { return UndoManager.Instance.IsIgnoringMoveActions; }
		}

		public abstract void SetRedoPosition();

		public abstract void NetworkUndoAction(IUndoActionListener undoActionListener);

		public abstract BaseMoveAction Clone();
	}
}
