/*
 * Row for a data listing file. Recognised listing files get the listings icon and lose their
 * delete button; other files get the default icon. Deleting goes through the base row and then
 * destroys this row.
 */
namespace XR.ManageCache
{
    using External;
    using UnityEngine;

    public class DataCachedFileRow : CachedFileRow
    {
        [Header("Data Row Specific Fields")]
        [SerializeField]
        private GameObject _deleteButton;

        [SerializeField]
        private Sprite _listingsFileIcon;

        private string _userFriendlyFileName;

        /// <summary>
        /// Called when this row is instantiated, used to set up the <see cref="DataCachedFile"/> this entry is linked with
        /// </summary>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            // The entry must be a DataCachedFile; otherwise the cast gives null and reading
            // FileName below throws.
            DataCachedFile dataCachedFile = cachedFile as DataCachedFile;
            base.SetLinkedFile(dataCachedFile, linkedPanel);

            _userFriendlyFileName = dataCachedFile.FileName;
            _fileNameText.text = _userFriendlyFileName;

            if (dataCachedFile.IsIdentified)
            {
                // Recognised listing files cannot be deleted from this row, because the delete
                // button is hidden.
                _deleteButton.SetActive(false);
                _thumbnailImage.sprite = _listingsFileIcon;
            }
            else
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
            }
        }

        public override void OnDeleteButtonClicked()
        {
            // Removes the entry from the panel and the file cache before the row is destroyed.
            base.OnDeleteButtonClicked();
            _manageCachePanel.DeleteRowEntry(this);
        }

    }
}
