/*
 * Keeps what is needed to bring back a removed two-point offset measurement: the instance id and
 * both mesh-and-point pairs. Redo removes the measurement by id, and Undo rebuilds it through
 * UpdateOffset from the stored pairs. The first number in each mesh string is kept as a component
 * id, so ReferencesComponent can report whether either end sits on a given component.
 */
using XR.Measurement;
using XR.Utility;
using UnityEngine;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
	/// <summary>
	/// Defines the undo and redo actions for delete offset measurement
	/// </summary>
	class MeasureDeleteOffsetAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly XRServer.StringVector3Struct[] _positionData;
		private readonly int _componentIdA;
		private readonly int _componentIdB;

		public MeasureDeleteOffsetAction(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
		{
			_instanceId = instanceId;
			_positionData = new[] {
				new XRServer.StringVector3Struct { StringValue = meshA, VectorValue = pointA },
				new XRServer.StringVector3Struct { StringValue = meshB, VectorValue = pointB}
			};
			// Each end gets its own id, and ReferencesComponent treats a match on either end as a
			// reference.
			_componentIdA = meshA.ExtractFirstInt();
			_componentIdB = meshB.ExtractFirstInt();
		}

		public bool ReferencesComponent(int componentId)
		{
			return componentId == _componentIdA || componentId == _componentIdB;
		}

		public override string ShortDescription => "Remove Offset";

		public override string DetailText => "Remove Offset measurement";

		/// <summary>
		/// Redo the remove measure of offset transform
		/// </summary>
		public override Task Redo()
		{
			BaseMeasurementBehaviour.Instance.Remove(_instanceId);
			return Task.CompletedTask;
		}

		/// <summary>
		/// Undo the remove measure of offset transform
		/// </summary>
		public override Task Undo()
		{
			// The third argument depends only on the id: it is true when _instanceId is at or
			// above CLIENT_ID_START_INDEX and false below it. The last argument is always true
			// here.
			BaseMeasurementBehaviour.Instance.UpdateOffset(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);
			return Task.CompletedTask;
		}
	}
}
