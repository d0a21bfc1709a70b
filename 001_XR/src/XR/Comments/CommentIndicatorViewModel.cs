/*
 * Shows and hides the first child of this object as an indicator; Awake caches that child and
 * hides it, so the object needs at least one child.
 */
using UnityEngine;

namespace XR.Comments
{
    public class CommentIndicatorViewModel : MonoBehaviour
    {
        private GameObject _indicator;

        public void Show()
        {
            _indicator.SetActive(true);
        }

        public void Hide()
        {
            _indicator.SetActive(false);
        }

        private void Awake()
        {
            _indicator = transform.GetChild(0).gameObject;
            Hide();
        }
    }
}
