/*
 * Base for a row in the manage-cache panel that shows one cached file. SetLinkedFile stores the
 * entry and the owning panel and fills in the size and date; overrides call it first, then set the
 * name and thumbnail. Deleting removes the entry from the panel's list and then asks
 * FileCacheManager to delete the file. Derived rows then destroy themselves.
 */
namespace XR.ManageCache
{
    using External;
    using TMPro;
    using UI;
    using UnityEngine;
    using UnityEngine.UI;
    using Utility;

    public abstract class BaseCachedFileRow : MonoBehaviour
    {
        [Header("Base Cached File Row Fields")]
        [SerializeField]
        protected Image _thumbnailImage;

        [SerializeField]
        protected TMP_Text _fileNameText;

        [SerializeField]
        protected TMP_Text _fileSizeText;

        [SerializeField]
        protected TMP_Text _dateDownloadedText;

        protected CachedFile _linkedCachedFile;

        protected ManageCachePanel _manageCachePanel;

        /// <summary>
        /// Throws if read before SetLinkedFile has linked an entry.
        /// </summary>
        protected string LinkedFilePath => _linkedCachedFile.FilePath;

        /// <summary>
        /// Called when this row is instantiated, used to set up the <see cref="CachedFile"/> this entry is linked with
        /// </summary>
        public virtual void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            // The entry must be stored before GetFileSizeText runs, because that method reads the
            // stored entry rather than its parameter.
            _linkedCachedFile = cachedFile;
            _manageCachePanel = linkedPanel;

            _fileSizeText.text = GetFileSizeText();
            _dateDownloadedText.text = XR.Utility.DateTimeExtensions.ToDateTimeText(cachedFile.DateCreated);
        }

        /// <summary>
        /// Removes the linked cache file from the file cache and the panel's listing
        /// </summary>
        public virtual void OnDeleteButtonClicked()
        {
            // The panel's list is updated first, so its empty-cache message can appear before the
            // manager removes the file.
            _manageCachePanel.DeleteCachedEntry(_linkedCachedFile);
            General.Managers.Get<FileCacheManager>().DeleteCachedFile(_linkedCachedFile);
        }

        protected string GetFileSizeText()
        {
            if (_linkedCachedFile == null)
            {
                Debug.LogError("GetFileSizeText returning empty string as linked CachedFile is null");
                return string.Empty;
            }

            // A zero size becomes "0 KB" without calling ToSizeString. Data entries always report
            // 0, so they always show "0 KB".
            if (_linkedCachedFile.FileSize != 0)
            {
                return _linkedCachedFile.FileSize.ToSizeString();
            }
            else
            {
                return "0 KB";
            }
        }
    }
}
