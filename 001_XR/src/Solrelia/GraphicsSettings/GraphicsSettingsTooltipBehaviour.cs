/*
 * Forwards pointer enter and exit on a UI element to whatever is assigned to
 * OnTooltipRequestStateChanged, passing true or false along with the element's RectTransform.
 * SetEnabledState switches the optional tooltip object and this component together.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Solrelia.GraphicsSettings
{
    /// <summary>
    /// Represents the behaviour of a graphics settings tooltip, as to enable and disable on demand
    /// </summary>
    public class GraphicsSettingsTooltipBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        #region Editor Exposed Variables
        [SerializeField]
        private GameObject _tooltipGameObject;
        #endregion
        
        #region Variables
        private RectTransform _rectTransform;
        #endregion

        #region Public Accessors
        /// <summary>
        /// A plain delegate field rather than an event, so assigning it replaces any earlier
        /// listener; it is null until assigned, hence the null-conditional invokes.
        /// </summary>
        public Action<bool, RectTransform> OnTooltipRequestStateChanged;
        
        public RectTransform RectTransform
        {
            get
            {
                // Fetched once and then cached; Unity's overloaded == also treats a destroyed
                // component as null, so the lookup runs again in that case.
                if (_rectTransform == null)
                {
                    _rectTransform = GetComponent<RectTransform>();
                }

                return _rectTransform;
            }
        }
        #endregion

        #region Public Functions
        /// <summary>
        /// Enables or disables this tooltips behaviour
        /// </summary>
        /// <param name="enabledState">True or false value to set</param>
        public void SetEnabledState(bool enabledState)
        {
            if (_tooltipGameObject != null)
            {
                _tooltipGameObject.SetActive(enabledState);
            }

            // A disabled component no longer receives pointer events from the EventSystem, so no
            // further requests are raised until it is enabled again.
            enabled = enabledState;
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            OnTooltipRequestStateChanged?.Invoke(true, RectTransform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            OnTooltipRequestStateChanged?.Invoke(false, RectTransform);
        }
        #endregion
    }
}
