using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for delete position measurement
	/// </summary>
	class MeasureDeletePositionAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct _positionData;
		private readonly int _componentId;

		public MeasureDeletePositionAction(int instanceId, string mesh, Vector3 point)
		{
			_instanceId = instanceId;
			_positionData = new XRServer.StringVector3Struct { StringValue = mesh, VectorValue = point };
			// The component id is the first integer in the mesh name.
			_componentId = mesh.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentId;
		}

		public override string ShortDescription => "Remove Position";

		public override string DetailText => "Remove position measurement";
			
		/// <summary>
		/// Redo the remove measure of position transform
		/// </summary>
		public override Task Redo()
		{
			// Redo removes by id; the stored point is kept for undo.
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the remove measure of position transform
		/// </summary>
		public override Task Undo()
		{
			// Undo re-creates the measurement under its original id. The flag is true for ids of
			// 10000 and above.
			BaseMeasurementBehaviour.Instance.UpdatePosition(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}
	}
}
