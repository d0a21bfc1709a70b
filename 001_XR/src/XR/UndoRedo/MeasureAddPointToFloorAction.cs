/*
 * Records a point-to-floor measurement from one mesh point. The mesh name and point are kept as a
 * single StringVector3Struct, and the first integer in the mesh name becomes the component id for
 * ReferencesComponent. Redo rebuilds the measurement through UpdatePointToFloor under the stored
 * id, and Undo removes it. Like the offset action it is an IUndoMeasureAction, so a newer
 * delete-all-measurements action stops it being replayed for a restored component.
 */
using UnityEngine;
using XR.Measurement;

namespace XR.UndoRedo
{
    using System.Threading.Tasks;
    using XR.SwapMaterial;
    using XR.Utility;
    using XRServer;

    class MeasureAddPointToFloorAction : BaseUndoAction, IUndoMeasureAction, IComponentInstanceReferenceUndoAction
    {
        private readonly int _instanceId;
        private readonly XRServer.StringVector3Struct _positionData;
        private readonly int _componentId;

        public MeasureAddPointToFloorAction(int instanceId, string mesh, Vector3 point)
        {
            _instanceId = instanceId;
            _positionData = new StringVector3Struct() { StringValue = mesh, VectorValue = point };

            _componentId = StringExtensions.ExtractFirstInt(mesh);
        }
        public bool ReferencesComponent(int componentId)
        {
            return componentId == _componentId;
        }

        public override string ShortDescription => "Point to floor";
        public override string DetailText => "Measure point to floor";

        public override Task Redo()
        {
            // As in the offset action, the third argument is true only when the id is at or above
            // CLIENT_ID_START_INDEX.
            BaseMeasurementBehaviour.Instance.UpdatePointToFloor(_instanceId, _positionData, _instanceId >= BaseMeasurementBehaviour.CLIENT_ID_START_INDEX, true);

            return Task.CompletedTask;
        }

        public override Task Undo()
        {
            BaseMeasurementBehaviour.Instance.Remove(_instanceId);

            return Task.CompletedTask;
        }
    }
}
