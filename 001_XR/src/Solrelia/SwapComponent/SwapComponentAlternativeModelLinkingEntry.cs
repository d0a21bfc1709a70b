using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.External;
using XR.General;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Handles properties of the Alternative Model Entry UI element
    /// </summary>
    public class SwapComponentAlternativeModelLinkingEntry : MonoBehaviour
    {
        [SerializeField]
        private GameObject _alternateModelBackingImage;
        [SerializeField]
        private Image _alternateModelImage;
        [SerializeField]
        private TextMeshProUGUI _alternateModelNameText;
        [SerializeField]
        private GameObject _linkedAlternativeModelImage;

        private FileCacheManager _cacheManager;

        private CADFile _alternativeModelCADFile;
        private Action<CADFile, bool> _onAlternativeLinkingSelectedCallback;
        private bool _linked;

        /// <summary>
        /// Sets the required properties for an Alternative Model Entry element
        /// </summary>
        /// <param name="cadFile">The CAD File the entry is linked to</param>
        /// <param name="alternativeLinkingSelectedCallback">The callback to fire once the alternative model is selected</param>
        /// <param name="isAlreadyLinked">If the alternative model is already linked</param>
        public void SetAlternativeModelLinkingProperties(CADFile cadFile, Action<CADFile, bool> alternativeLinkingSelectedCallback, bool isAlreadyLinked = false)
        {
            _alternativeModelCADFile = cadFile;
            // Set before SetUIElements, which reads it to show the linked marker.
            _linked = isAlreadyLinked;
            SetUIElements();

            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }
            _cacheManager.GetFileCachedStatus(cadFile);

            _onAlternativeLinkingSelectedCallback = alternativeLinkingSelectedCallback;
        }

        /// <summary>
        /// If an alternative model entry is selected, notify the OnAlternativeSelected callback
        /// </summary>
        public void AlternativeModelSelected()
        {
            // Each press flips the link state, and the callback receives the new state, not the
            // old one.
            _linked = !_linked;
            _linkedAlternativeModelImage.SetActive(_linked);
            _onAlternativeLinkingSelectedCallback.Invoke(_alternativeModelCADFile, _linked);
        }

        /// <summary>
        /// Sets population and asset details of the visible entry UI elements, such as content areas and images
        /// </summary>
        private void SetUIElements()
        {
            if (_alternativeModelCADFile.HasImage)
            {
                _alternateModelImage.sprite = _alternativeModelCADFile.ImageSprite;
                _alternateModelImage.gameObject.SetActive(true);
                _alternateModelBackingImage.SetActive(false);
            }
            else
            {
                _alternateModelBackingImage.SetActive(true);
                _alternateModelImage.gameObject.SetActive(false);
            }

            _alternateModelNameText.text = _alternativeModelCADFile.Name;
            // The marker follows the starting link state so a reused entry does not keep an old
            // marker.
            _linkedAlternativeModelImage.SetActive(_linked);
        }
    }
}
