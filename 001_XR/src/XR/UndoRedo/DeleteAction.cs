/*
 * Records the removal of a model instance so it can be brought back. The constructor captures the
 * instance id, model id, pose, component flag and additive experience list, and looks up the
 * cached CAD file to build the detail text and the confirmation flag. Undo re-adds the instance
 * through the layout behaviour with the captured data, and Redo deletes it again. After undoing
 * one of these, the undo manager uses InstanceId to replay the older actions that reference the
 * same component.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.UndoRedo
{
    public class DeleteAction : BaseUndoAction
    {
        private readonly int _instanceId;
        private readonly Guid _modelId;
        private readonly Vector3 _position;
        private readonly Quaternion _rotation;
        private readonly bool _isComponent;
        private readonly List<Guid> _additiveExperiences;

        public DeleteAction(int instanceId, Guid modelId, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences)
        {
            _instanceId = instanceId;
            _modelId = modelId;
            _position = position;
            _rotation = rotation;
            _isComponent = isComponent;
            _additiveExperiences = additiveExperiences;

            var cadFile = Managers.Get<FileCacheManager>().GetKnownCADFileFromGUID(modelId);

            DetailText = $"{cadFile.Name} ({cadFile.FileSize.ToSizeString()})";
            // Files whose size reaches the manager's LARGE_FILE_SIZE mark the action, so
            // IsConfirmRequiredForUndo or IsConfirmRequiredForRedo reports true while it is on top
            // of a stack.
            IsConfirmationRequired = cadFile.FileSize >= BaseUndoManager.LARGE_FILE_SIZE;
        }
        public int InstanceId => _instanceId;
        public override string ShortDescription => "Remove Component";
        public override string DetailText { get; }
        public override bool IsConfirmationRequired { get; }

        public async override Task Undo()
        {
            await LayoutBehaviour.Instance.ComponentAddedAsync(_instanceId, _modelId, _isComponent, _position, _rotation, _additiveExperiences);
        }

        public async override Task Redo()
        {
            await LayoutBehaviour.Instance.ComponentDeletedAsync(_instanceId, _isComponent);
        }
    }
}
