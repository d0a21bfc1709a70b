using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for add point to point
	/// </summary>
	class MeasureAddPointToPointAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct[] _positionData;
		private readonly int _componentIdA;
		private readonly int _componentIdB;

		public MeasureAddPointToPointAction(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
		{
			_instanceId = instanceId;
			_positionData = new[] {
				new XRServer.StringVector3Struct { StringValue = meshA, VectorValue = pointA },
				new XRServer.StringVector3Struct { StringValue = meshB, VectorValue = pointB}
			};
			// The component ids are the first integer found in each mesh name; ReferencesComponent
			// matches against these rather than against the instance id.
			_componentIdA = meshA.ExtractFirstInt();
			_componentIdB = meshB.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			// True if either end of the measurement sits on the given component.
			return componentId == _componentIdA || componentId == _componentIdB;
		}

		public override string ShortDescription => "Point to point";

		public override string DetailText => "Measure point to point";

		/// <summary>
		/// Redo the add measure of point to point transform
		/// </summary>
		public override Task Redo()
		{
			// Redo re-creates the measurement under its original instance id. The third argument
			// is true for ids of 10000 and above.
			BaseMeasurementBehaviour.Instance.UpdatePointToPoint(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the add measure of point to point transform
		/// </summary>
		public override Task Undo()
		{
			// Undo removes the measurement by instance id alone; the stored positions are kept so
			// that a later redo can rebuild it.
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}
	}
}
