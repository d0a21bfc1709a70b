/*
 * Records an offset measurement between two mesh points. The constructor packs each mesh name with
 * its point into a two-entry array and takes the first integer of each mesh name as a component
 * id. Redo recreates the measurement from that array under the stored id, and Undo removes it by
 * id. As an IUndoMeasureAction, it is skipped when replaying a deleted component's changes behind
 * a newer delete-all-measurements action.
 */
using System.Threading.Tasks;
using UnityEngine;
using XR.Measurement;
using XR.SwapMaterial;
using XR.Utility;
using XRServer;

namespace XR.UndoRedo
{
    class MeasureAddOffsetAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
    {
        private readonly int _instanceId;
        private readonly XRServer.StringVector3Struct[] _positionData;
        private readonly int _componentIdA;
        private readonly int _componentIdB;

        public MeasureAddOffsetAction(int instanceId, string meshA, Vector3 pointA, string meshB, Vector3 pointB)
        {
            _instanceId = instanceId;
            _positionData = new StringVector3Struct[2] { new StringVector3Struct() { StringValue = meshA, VectorValue = pointA }, new StringVector3Struct() { StringValue = meshB, VectorValue = pointB } };

            _componentIdA = StringExtensions.ExtractFirstInt(meshA);
            _componentIdB = StringExtensions.ExtractFirstInt(meshB);
        }
        public bool ReferencesComponent(int componentId)
        {
            // Either end matching is enough, so undoing the deletion of either measured component
            // can replay this measurement.
            return componentId == _componentIdA || componentId == _componentIdB;
        }

        public override string ShortDescription => "Offset";
        public override string DetailText => "Measure offset";

        public override Task Redo()
        {
            // The third argument is true only for ids from CLIENT_ID_START_INDEX upward, so the id
            // range alone decides it.
            BaseMeasurementBehaviour.Instance.UpdateOffset(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);

            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            BaseMeasurementBehaviour.Instance.Remove(_instanceId);

            return Task.CompletedTask;
        }
    }
}
