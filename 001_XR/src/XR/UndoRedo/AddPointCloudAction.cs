/*
 * Records a point cloud addition, undone by removing the cloud instance and redone by re-adding it
 * with the same model id and sampling value. Detail text and the confirmation flag are set only in
 * the constructor, and only when the file cache already knows the model. Because both properties
 * are get-only, they otherwise keep their default values (null and false). Both operations finish
 * synchronously.
 */
using System;
using System.Threading.Tasks;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.UndoRedo
{
	public class AddPointCloudAction : BaseUndoAction
	{
		private readonly int _instanceId;
		private Guid _modelId;
		/// <summary>
		/// Passed unchanged to the redo handler.
		/// </summary>
		private readonly uint _readOneInEvery;

		public AddPointCloudAction(int instanceId, Guid modelId, uint readOneInEvery)
		{
			_instanceId = instanceId;
			_modelId = modelId;
			_readOneInEvery = readOneInEvery;

			var fileCache = Managers.Get<FileCacheManager>();
			var cachedCADFile = fileCache.GetKnownCADFileFromGUID(modelId);
			if (cachedCADFile != null)
			{
				DetailText = cachedCADFile.Name + " (" + cachedCADFile.FileSize.ToSizeString() + ")";
				IsConfirmationRequired = cachedCADFile.FileSize >= BaseUndoManager.LARGE_FILE_SIZE;
			}
		}

		public override string ShortDescription
		{
			get { return "Add Point Cloud"; }
		}

		public override string DetailText { get; }

		public override bool IsConfirmationRequired { get; }

		public override Task Undo()
		{
			LayoutBehaviour.Instance.PointCloudRemove(_instanceId);
			return Task.CompletedTask;
		}

		public override Task Redo()
		{
			LayoutBehaviour.Instance.AddPointCloudUndoHandler(_instanceId, _modelId, _readOneInEvery);
			return Task.CompletedTask;
		}
	}
}
