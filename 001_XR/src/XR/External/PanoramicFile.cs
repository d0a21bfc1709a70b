/*
 * Describes one panoramic image offered for selection, with XML-serialized metadata. It downloads
 * the image into the local file cache and removes it through FileCacheManager, which is fetched on
 * first use. DownloadToCacheProgress is -1 before any download and after removal or a caught
 * failure.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Xml.Serialization;
using UnityEngine;
using XR.General;
using XR.ManageCache;
using XR.ModelSelect;

namespace XR.External
{
	public class PanoramicFile : ModelListingSelectable, ICacheableData
	{
		[XmlElement]
		public Guid Id;
		[XmlElement]
		public string Name;
		[XmlElement]
		public long FileSize;
		[XmlElement]
		public string Folder;
		[XmlElement]
		public Guid FolderId;
		[XmlElement]
		public DateTime ModifiedDate;

		public override EModelListingSelectableType SelectableType => EModelListingSelectableType.Panoramic;

		private float _downloadToCacheProgress = -1;
		public float DownloadToCacheProgress => _downloadToCacheProgress;
		private FileCacheManager _cacheManager;

		public async Task DownloadToCacheAsync(Action<float> progressCallback = null)
		{
            try
            {
				if (_cacheManager == null)
				{
					_cacheManager = Managers.Get<FileCacheManager>();
				}

				_downloadToCacheProgress = 0;

				// With no callback, only the field tracks progress; with one, the field updater is
				// chained onto the caller's delegate so both receive every report.
				progressCallback = progressCallback == null ? progress => _downloadToCacheProgress = progress : progressCallback += progress => _downloadToCacheProgress = progress;

				await _cacheManager.RequestPanoramaAsync(this, false, progressCallback);
			}
            catch (InvalidOperationException e)
            {
				// Only InvalidOperationException is caught here; other exceptions reach the
				// awaiting caller.
				Debug.LogError(e);
				_downloadToCacheProgress = -1;
            }
		}

		// Tries to remove this file from the cache
		public void RemoveFromCache()
		{
			if (_cacheManager == null)
			{
				_cacheManager = Managers.Get<FileCacheManager>();
			}

			_cacheManager.DeleteCachedFileByID(CachedFileType.Panoramic, Id.ToString());
			// Removes both the cached entry keyed by Id and a directory named after Name without
			// its extension; for example, "site.jpg" gives CachePath + "/site".
			_cacheManager.DeleteCachedDirectory(_cacheManager.CachePath + "/" + Path.GetFileNameWithoutExtension(Name));
            _downloadToCacheProgress = -1;
		}

	}

}
