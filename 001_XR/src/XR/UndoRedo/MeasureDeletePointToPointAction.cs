using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for remove point to point measurement
	/// </summary>
	class MeasureDeletePointToPointAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct[] _positionData;
		private readonly int _componentIdA;
		private readonly int _componentIdB;

		public MeasureDeletePointToPointAction(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
		{
			_instanceId = instanceId;
			_positionData = new[] {
				new XRServer.StringVector3Struct { StringValue = meshA, VectorValue = pointA },
				new XRServer.StringVector3Struct { StringValue = meshB, VectorValue = pointB}
			};
			// Both component ids come from the first integer in each mesh name, so deleting either
			// component can match this action.
			_componentIdA = meshA.ExtractFirstInt();
			_componentIdB = meshB.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentIdA || componentId == _componentIdB;
		}

		public override string ShortDescription => "Remove Point to point";

		public override string DetailText => "Remove point to point measurement";

		/// <summary>
		/// Redo the remove measure of point to point transform
		/// </summary>
		public override Task Redo()
		{
			// Redo removes by id and keeps both stored ends for a later undo.
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the remove measure of point to point transform
		/// </summary>
		public override Task Undo()
		{
			// Undo rebuilds the measurement under the same instance id from the two stored
			// mesh/point pairs. The flag is true for ids of 10000 and above.
			BaseMeasurementBehaviour.Instance.UpdatePointToPoint(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}
	}
}
