/*
 * List row for a cached model that fills its name and thumbnail from the entry's CADFile and asks
 * the panel to remove the row when delete is clicked.
 */
using XR.External;

namespace XR.ManageCache
{
    public class ModelCachedFileRow : CachedFileRow
    {
        private CADFile _linkedCADFile;

        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            ModelCachedFile modelCachedFile = cachedFile as ModelCachedFile;
            base.SetLinkedFile(modelCachedFile, linkedPanel);
            _linkedCADFile = modelCachedFile.CADFile;

            // Thumbnails are chosen in this order: the model's own image, then the alternate
            // binary icon when it has a base model, then the panel's no-thumbnail icon. With no
            // CADFile at all, the row shows the default icon and a placeholder name.
            if (_linkedCADFile != null)
            {
                _fileNameText.text = _linkedCADFile.Name;
                if (_linkedCADFile.HasImage)
                {
                    _thumbnailImage.sprite = _linkedCADFile.ImageSprite;
                }
                else if (_linkedCADFile.BaseModelCADFile != null)
                {
                    _thumbnailImage.sprite = AdditionalFileHelper.Instance.AlternateBinaryIcon;
                }
                else
                {
                    _thumbnailImage.sprite = linkedPanel.ModelNoThumbnailIcon;
                }
            }
            else
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                _fileNameText.text = "Model Name Unknown";
            }
        }

        public override void OnDeleteButtonClicked()
        {
            base.OnDeleteButtonClicked();
            _manageCachePanel.DeleteRowEntry(this);
        }
    }
}
