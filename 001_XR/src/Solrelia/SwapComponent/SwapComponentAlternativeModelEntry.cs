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
    public class SwapComponentAlternativeModelEntry : MonoBehaviour
    {
        [SerializeField]
        private GameObject _alternateModelBackingImage;
        [SerializeField]
        private Image _alternateModelImage;
        [SerializeField]
        private TextMeshProUGUI _alternateModelNameText;
        [SerializeField]
        private GameObject _outlineGraphic;

        private FileCacheManager _cacheManager;

        private CADFile _alternativeModelCADFile;
        private int _alternativeModelIndex;
        private Action<CADFile, int> _onAlternativeSelectedCallback;

        /// <summary>
        /// Sets the required properties for an Alternative Model Entry element
        /// </summary>
        /// <param name="cadFile">The CAD File the entry is linked to</param>
        /// <param name="index">THe index of the alternative model</param>
        /// <param name="alternativeSelectedCallback">The callback to fire once the alternative model is selected</param>
        public void SetAlternativeModelProperties(CADFile cadFile, int index, Action<CADFile, int> alternativeSelectedCallback)
        {
            _alternativeModelCADFile = cadFile;
            SetUIElements();

            if (_cacheManager == null)
            {
                _cacheManager = Managers.Get<FileCacheManager>();
            }
            // The result is not used here.
            _cacheManager.GetFileCachedStatus(cadFile);

            _alternativeModelIndex = index;

            _onAlternativeSelectedCallback = alternativeSelectedCallback;
        }

        /// <summary>
        /// If an alternative model entry is selected, notify the OnAlternativeSelected callback
        /// </summary>
        public void AlternativeModelSelected()
        {
            // Throws if SetAlternativeModelProperties has not run yet, because the callback is
            // still null.
            _onAlternativeSelectedCallback.Invoke(_alternativeModelCADFile, _alternativeModelIndex);
        }

        /// <summary>
        /// Set the visibility of the outline graphic alerting you this Alternative model is presently loaded
        /// </summary>
        /// <param name="visibility">The visibilty to set the graphic to</param>
        public void SetOutlineGraphicVisibility(bool visibility)
        {
            _outlineGraphic.SetActive(visibility);
        }

        /// <summary>
        /// Sets population and asset details of the visible entry UI elements, such as content areas and images
        /// </summary>
        private void SetUIElements()
        {
            // Without an image, the backing placeholder is shown instead, so exactly one of the
            // two is ever active.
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
        }
    }
}
