/*
 * Lets the visibility culler switch one child object on or off and read a separate RectTransform
 * that measures the item; SetActiveState is virtual so that subclasses can change how the
 * switching is done.
 */
using UnityEngine;

namespace Solrelia.UI
{
    public class ScrollViewElementActiveStateHandler : MonoBehaviour
    {
        #region Editor Variables

        [Header("Element Active State UI")]
        [SerializeField]
        private GameObject _activeStateVisibilityElement;
        [SerializeField]
        private RectTransform _activeStateVisibilityElementRectTransform;

        #endregion

        #region Public Properties
        public RectTransform VisibilityElementRectTransform => _activeStateVisibilityElementRectTransform;
        #endregion

        #region Public Methods
        public virtual void SetActiveState(bool visibility)
        {
            _activeStateVisibilityElement.SetActive(visibility);
        }
        #endregion
    }
}
