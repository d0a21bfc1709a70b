using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for add position measurement
	/// </summary>
	class MeasureAddPositionAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct _positionData;
		private readonly int _componentId;

		public MeasureAddPositionAction(int instanceId, string mesh, Vector3 point)
		{
			_instanceId = instanceId;
			_positionData = new XRServer.StringVector3Struct { StringValue = mesh, VectorValue = point };
			// The component id is the first integer in the mesh name and is used only by
			// ReferencesComponent.
			_componentId = mesh.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentId;
		}

		public override string ShortDescription => "Position";

		public override string DetailText => "Measure position";

		/// <summary>
		/// Redo the add measure of position transform
		/// </summary>
		public override Task Redo()
		{
			// Redo re-creates the position measurement under its original id. The flag is true for
			// ids of 10000 and above.
			BaseMeasurementBehaviour.Instance.UpdatePosition(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the add measure of position transform
		/// </summary>
		public override Task Undo()
		{
			// Undo needs only the instance id; the stored point stays for redo.
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}
	}
}
