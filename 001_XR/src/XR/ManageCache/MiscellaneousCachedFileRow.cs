/*
 * List row for a miscellaneous cache entry that shows its name and a type label, plus a video
 * sprite for path-analysis videos.
 */
using TMPro;
using UnityEngine;

namespace XR.ManageCache
{
    public class MiscellaneousCachedFileRow : CachedFileRow
    {
        [Header("Miscellaneous Row Specific Fields")] 
        [SerializeField] private TMP_Text _miscellaneousFileTypeText;

        [Header("Miscellaneous Sprites")] 
        [SerializeField] private Sprite _videoSprite;

        /// <summary>
        /// The as-cast yields null for other entry types, which then throws at FileName.
        /// base.SetLinkedFile runs before DisplayContentForFileType, which reads _linkedCachedFile
        /// and hard-casts it.
        /// </summary>
        public override void SetLinkedFile(CachedFile cachedFile, ManageCachePanel linkedPanel)
        {
            MiscellaneousCachedFile miscellaneousCachedFile = cachedFile as MiscellaneousCachedFile;
            base.SetLinkedFile(miscellaneousCachedFile, linkedPanel);

            _fileNameText.text = miscellaneousCachedFile.FileName;

            DisplayContentForFileType();
        }

        private void DisplayContentForFileType()
        {
            if (((MiscellaneousCachedFile)_linkedCachedFile).FileMiscellaneousType == MiscellaneousCachedFile.MiscellaneousType.PathAnalysisVideo)
            {
                _thumbnailImage.sprite = _videoSprite;
                _miscellaneousFileTypeText.text = "Path Analysis Video";
                return;
            }
            // Other files keep whatever thumbnail sprite the row already had; only the label
            // changes.
            _miscellaneousFileTypeText.text = "Miscellaneous File";
        }

        /// <summary>
        /// After the base delete handling, the panel is asked to remove this row from its list.
        /// </summary>
        public override void OnDeleteButtonClicked()
        {
            base.OnDeleteButtonClicked();
            _manageCachePanel.DeleteRowEntry(this);
        }
    }
}
