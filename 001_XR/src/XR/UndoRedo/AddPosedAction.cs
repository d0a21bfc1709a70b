/*
 * Records adding a posed figure by name and pose. Undo deletes the instance through the layout
 * singleton's async delete, and Redo recreates it synchronously from the name, position and
 * rotation.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
	public class AddPosedAction : BaseUndoAction
	{
		private readonly int _instanceId;
		private readonly string _poseableName;
		private readonly Vector3 _position;
		private readonly Quaternion _rotation;
		private readonly bool _isComponent;

		public AddPosedAction(int instanceId, string poseableName, Vector3 position, Quaternion rotation, bool isComponent)
		{
			_instanceId = instanceId;
			_poseableName = poseableName;
			_position = position;
			_rotation = rotation;
			_isComponent = isComponent;
		}

		public override string ShortDescription
		{
			get { return "Add Manikin"; }
		}

		public override string DetailText
		{
			// The poseable name doubles as the detail text.
			get { return _poseableName; }
		}

		public override async Task Undo()
		{
			await LayoutBehaviour.Instance.ComponentDeletedAsync(_instanceId, _isComponent);
		}

		public override Task Redo()
		{
			// Redo does not pass _isComponent; that flag is used only by Undo.
			LayoutBehaviour.Instance.PosedComponentAdded(_instanceId, _poseableName, _position, _rotation);
			return Task.CompletedTask;
		}
	}
}
