/*
 * Shows a scan cache entry as a row with its name, thumbnail and GUID, and destroys the row's
 * GameObject after the base class has handled a delete click.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.CoroutineTween;
using UnityEngine.Video;
using XR.External;
using XR.General;
using XR.UI;

namespace XR.ManageCache
{
	public class ScanCachedFileRow : CachedFileRow
	{
		[Header("Scan Row Specific Fields")]
		[SerializeField] private TextMeshProUGUI _guidText;

		private CADFile _linkedCADFile;

		public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
		{
			ScanCachedFile scanCachedFile = cachedFile as ScanCachedFile;
			
			base.SetLinkedFile(scanCachedFile, linkedPanel);
			
			_linkedCADFile = scanCachedFile.ScanFile;

			// A missing CADFile gets the default icon and a placeholder name; a CADFile without an
			// image gets the panel's scan placeholder icon.
			if (_linkedCADFile != null)
			{
				_fileNameText.text = _linkedCADFile.Name;

				if (_linkedCADFile.HasImage)
				{
					_thumbnailImage.sprite = _linkedCADFile.ImageSprite;
				}
				else
				{
					_thumbnailImage.sprite = linkedPanel.ScanNoThumbnailIcon;
				}
			}
			else
			{
				_thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
				_fileNameText.text = "Scan Name Unknown";
			}

			_guidText.text = scanCachedFile.Guid;
		}

		public override void OnDeleteButtonClicked()
		{
			base.OnDeleteButtonClicked();

			Destroy(gameObject);
		}
	}
}
