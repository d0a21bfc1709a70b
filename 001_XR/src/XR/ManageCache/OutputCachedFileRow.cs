/*
 * List row for a cached output file, using the same name and thumbnail fallbacks as the model row;
 * its delete destroys the row's own GameObject.
 */
using Rebranding;
using UnityEngine;
using XR.External;

namespace XR.ManageCache
{
    public class OutputCachedFileRow : CachedFileRow
    {
        private CADFile _linkedCADFile;

        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            OutputCachedFile outputCachedFile = cachedFile as OutputCachedFile;
            base.SetLinkedFile(outputCachedFile, linkedPanel);

            _linkedCADFile = outputCachedFile.CADFile;

            // The base-model test reads the entry's stored BaseModelCADFile, not the CADFile's
            // property, so the alternate binary icon follows what was recorded when the entry was
            // built.
            if (_linkedCADFile != null)
            {
                _fileNameText.text = _linkedCADFile.Name;
                if (_linkedCADFile.HasImage)
                {
                    _thumbnailImage.sprite = _linkedCADFile.ImageSprite;
                }
                else if (outputCachedFile.BaseModelCADFile != null)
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

            // Unity carries out Destroy after the current frame's update, once the base delete
            // handling has run.
            Destroy(gameObject);
        }
    }
}
