/*
 * Records the removal of a point cloud. The constructor keeps the instance id, model id and
 * read-one-in-every value, and derives the detail text and confirmation flag from the cached CAD
 * file's name and size. Undo asks the layout behaviour to add the point cloud back with the same
 * read-one-in-every value, and Redo removes it by instance id. Both run synchronously and return a
 * completed task.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.UndoRedo
{
    public class DeletePointCloudAction : BaseUndoAction
    {
        private readonly int _instanceId;
        private readonly uint _readOneInEvery;
        private Guid _modelId;

        public DeletePointCloudAction(int instanceId, Guid modelId, uint readOneInEvery)
        {
            _instanceId = instanceId;
            _modelId = modelId;
            _readOneInEvery = readOneInEvery;

            var cadFile = Managers.Get<FileCacheManager>().GetKnownCADFileFromGUID(modelId);

            DetailText = $"{cadFile.Name} ({cadFile.FileSize.ToSizeString()})";
            // This is the same size threshold as for deleted components: a file at or above
            // LARGE_FILE_SIZE needs confirmation.
            IsConfirmationRequired = cadFile.FileSize >= BaseUndoManager.LARGE_FILE_SIZE;
        }
        public override string ShortDescription => "Remove Point Cloud";
        public override string DetailText { get; }
        public override bool IsConfirmationRequired { get; }

        public override Task Undo()
        {
            LayoutBehaviour.Instance.AddPointCloudUndoHandler(_instanceId, _modelId, _readOneInEvery);

            return Task.CompletedTask;
        }

        public override Task Redo()
        {
            LayoutBehaviour.Instance.PointCloudRemove(_instanceId);

            return Task.CompletedTask;
        }
    }
}
