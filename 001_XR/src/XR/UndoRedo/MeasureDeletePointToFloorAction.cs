using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions remove point to floor measurement
	/// </summary>
	class MeasureDeletePointToFloorAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct _positionData;
		private readonly int _componentId;

		public MeasureDeletePointToFloorAction(int instanceId, string mesh, Vector3 point)
		{
			_instanceId = instanceId;
			_positionData = new XRServer.StringVector3Struct { StringValue = mesh, VectorValue = point };
			// The component id is the first integer in the mesh name and is used for
			// ReferencesComponent matching.
			_componentId = mesh.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentId;
		}

		public override string ShortDescription => "Remove Point to floor";

		public override string DetailText => "Remove point to floor measurement";

		/// <summary>
		/// Redo the remove measure of point to floor transform
		/// </summary>
		public override Task Redo()
		{
			// Redo removes by id; the stored point stays for undo.
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the remove measure of point to floor transform
		/// </summary>
		public override Task Undo()
		{
			// Undo re-creates the measurement with its original id. The flag is true when the id
			// is 10000 or more.
			BaseMeasurementBehaviour.Instance.UpdatePointToFloor(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}
	}
}
