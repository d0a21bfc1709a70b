/*
 * Container area that shows itself only while at least one child AuthorPanelSelectable is visible.
 * It acts in the late highlight pass, after each selectable has set its own visibility in the
 * early pass, and it remembers the highlighted object for subclasses.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
    public class AuthorPanelArea : MonoBehaviour, IAuthorPanelElement
    {
        public bool IsVisible { get; private set; } = false;

        private AuthorPanelSelectable[] childSelectables;
        protected GuidesObject _lastHighlightedObject;

        public void NewObjectHighlighted(GuidesObject guidesObject, XR.Assembly.CADNode cadNode)
        {
        }

        public virtual void LateNewObjectHighlighted(GuidesObject guidesObject, XR.Assembly.CADNode cadNode)
        {
            // Before Start fills the array, a highlight only logs a warning and leaves the area's
            // visibility unchanged.
            if (childSelectables == null)
            {
                Debug.LogWarning("No child selectables found! GameObject: " + gameObject.name);
                return;
            }

            bool visible = false;

            foreach (var element in childSelectables)
            {
                if (element.IsVisible)
                {
                    visible = true;
                    break;
                }
            }

            _lastHighlightedObject = guidesObject;
            SetAreaActiveState(visible);
        }

        private void SetAreaActiveState(bool active)
        {
            IsVisible = active;

            gameObject.SetActive(active);
        }

        protected virtual void Start()
        {
            // Inactive children are included, since hidden selectables must still be counted when
            // they become visible again.
            childSelectables = GetComponentsInChildren<AuthorPanelSelectable>(true);
        }

    }
}
