/*
 * Row for a cached experience. It shows a thumbnail and type label from AdditionalFileHelper and a
 * related-content area naming the linked layout or model. Panorama experiences show no linked
 * data, and deleting one also asks FileCacheManager to delete a directory at the entry's path
 * before the normal file delete.
 */
namespace XR.ManageCache
{
    using External;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    public class ExperienceCachedFileRow : CachedFileRow
    {
        [Header("Experience Row Specific Fields")]
        [SerializeField]
        private TMP_Text _experienceTypeText;

        [Header("Related Content UI")]
        [SerializeField]
        private Image _relatedContentThumbnailImage;

        [SerializeField]
        private TMP_Text _relatedContentText;


        /// <summary>
        /// Taken from the entry in SetLinkedFile; a null experience gives the default icon and an
        /// empty type label.
        /// </summary>
        private Experience _linkedExperience;

        /// <summary>
        /// Called when this row is instantiated, used to set up the <see cref="ExperienceCachedFile"/> this entry is linked with
        /// </summary>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            // The entry must be an ExperienceCachedFile; otherwise the cast gives null and the
            // next lines throw.
            ExperienceCachedFile experienceCachedFile = cachedFile as ExperienceCachedFile;

            base.SetLinkedFile(experienceCachedFile, linkedPanel);

            _linkedExperience = experienceCachedFile.Experience;
            // DisplayRelatedContent reads _linkedExperience, so it must be
            // assigned just before this call.
            DisplayRelatedContent(experienceCachedFile);

            if (_linkedExperience != null)
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.GetSpriteForAdditionalFile(_linkedExperience);
                _experienceTypeText.text = AdditionalFileHelper.Instance.GetDisplayNameForExperience(_linkedExperience);

            }
            else
            {
                _thumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                _experienceTypeText.text = "";
            }

            _fileNameText.text = experienceCachedFile.FileName;
        }

        private void DisplayRelatedContent(ExperienceCachedFile experienceCachedFile)
        {
            // Related content is chosen in priority order: a panoramic experience first, then a
            // linked layout name, then a CAD file, then an unknown fallback. With both a layout
            // name and a CAD file set, the layout is shown.
            if (_linkedExperience != null && _linkedExperience.ExperienceType == EExperienceType.PanoramicImages)
            {
                _relatedContentText.text = "No Linked Data";
                _relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                return;
            }
            if (experienceCachedFile.LinkedLayoutName != null)
            {
                _relatedContentText.text = "Linked Experience: " + experienceCachedFile.LinkedLayoutName;
                _relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.FactoryLayoutIcon;
            }
            else if (experienceCachedFile.CADFile != null)
            {
                _relatedContentText.text = "Linked Model: " + experienceCachedFile.CADFile.Name;

                // A CAD file without an image falls back to the panel's model placeholder sprite.
                if (experienceCachedFile.CADFile.HasImage)
                {
                    _relatedContentThumbnailImage.sprite = experienceCachedFile.CADFile.ImageSprite;
                }
                else
                {
                    _relatedContentThumbnailImage.sprite = _manageCachePanel.ModelNoThumbnailIcon;
                }
            }
            else
            {
                _relatedContentThumbnailImage.sprite = AdditionalFileHelper.Instance.DefaultIcon;
                _relatedContentText.text = "Linked Content Unknown";
            }
        }

        /// <summary>
        /// Called when the delete button linked to this row is pressed
        /// Calls the file cache manager to remove the file this row links to
        /// </summary>
        public override void OnDeleteButtonClicked()
        {
            // Panoramic experiences also have a cache directory deleted at the entry's path; every
            // experience then goes through the base delete, and finally the row is destroyed.
            if (_linkedExperience != null && _linkedExperience.ExperienceType == EExperienceType.PanoramicImages)
            {
                General.Managers.Get<FileCacheManager>().DeleteCachedDirectory(_linkedCachedFile.FilePath);
            }

            base.OnDeleteButtonClicked();
            _manageCachePanel.DeleteRowEntry(this);
        }
    }
}
