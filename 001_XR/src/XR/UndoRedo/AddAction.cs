/*
 * Records the addition of a model instance so that undo deletes it and redo re-adds it with the
 * saved model id, pose, component flag and experience list. The constructor fills the detail text
 * and the large-file confirmation flag from the file cache's known entry when one exists.
 * Otherwise it shows the model id and starts an unawaited lookup that overwrites both fields if
 * the model is found. Undo and Redo each forward to the layout singleton.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.General;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.Utility;

namespace XR.UndoRedo
{
	public class AddAction : BaseUndoAction, IComponentInstanceReferenceUndoAction
	{
		private readonly int _instanceId;
		private readonly Guid _modelId;
		private readonly Vector3 _position;
		private readonly Quaternion _rotation;
		private readonly bool _isComponent;
		private readonly List<Guid> _additiveExperiences;
		private string _detailText;
		private bool _isConfirmationRequired;
		
		public AddAction(int instanceId, Guid modelId, Vector3 position, Quaternion rotation, bool isComponent, List<Guid> additiveExperiences)
		{
			_instanceId = instanceId;
			_modelId = modelId;
			_position = position;
			_rotation = rotation;
			_isComponent = isComponent;
			_additiveExperiences = additiveExperiences;
			var fileCache = Managers.Get<FileCacheManager>();
			var cachedCADFile = fileCache.GetKnownCADFileFromGUID(modelId);
			if (cachedCADFile != null)
			{
				_detailText = cachedCADFile.Name + " (" + cachedCADFile.FileSize.ToSizeString() + ")";
				// Confirmation is needed when the file size is at or above LARGE_FILE_SIZE.
				_isConfirmationRequired = cachedCADFile.FileSize >= BaseUndoManager.LARGE_FILE_SIZE;
			}
			else
			{
				_detailText = modelId.ToString();
				// Not awaited: until the lookup finishes, DetailText is the GUID string and
				// IsConfirmationRequired stays false.
				SetDetailText(modelId);
			}
		}

		/// <summary>
		/// Matches only the instance id this action created.
		/// </summary>
		public bool ReferencesComponent(int componentId)
		{
			return componentId == _instanceId;
		}

		public override string ShortDescription
		{
			get { return "Add Component"; }
		}

		public override string DetailText
		{
			get { return _detailText; }
		}

		public override bool IsConfirmationRequired
		{
			get { return _isConfirmationRequired; }
		}

		public override async Task Undo()
		{
			await LayoutBehaviour.Instance.ComponentDeletedAsync(_instanceId, _isComponent);
		}

		public override async Task Redo()
		{
			await LayoutBehaviour.Instance.ComponentAddedAsync(_instanceId, _modelId, _isComponent, _position, _rotation, _additiveExperiences);
		}

		/// <summary>
		/// If the model is not returned, the fields keep the values the constructor set.
		/// </summary>
		private async void SetDetailText(Guid modelId)
		{
			var fileCache = Managers.Get<FileCacheManager>();
			var cadFile = await fileCache.GetModelAsync(modelId, false);
			if (cadFile != null)
			{
				_detailText = cadFile.Name + " (" + cadFile.FileSize.ToSizeString() + ")";
				_isConfirmationRequired = cadFile.FileSize >= BaseUndoManager.LARGE_FILE_SIZE;
			}
		}
	}
}
