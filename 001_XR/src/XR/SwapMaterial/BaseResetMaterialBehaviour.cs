/*
 * Acts as a pointer target that resets the swapped material when clicked. Entering plays a gaze
 * sound and shows a "Reset material" tooltip, and leaving hides it. A click plays a tap sound and
 * asks the serialized swap manager to reset. Subclasses decide how the tooltip is shown and
 * hidden.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace XR.SwapMaterial
{
    public abstract class BaseResetMaterialBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        [SerializeField] private SwapManagerBase swapManager;
        
        protected abstract void ShowTooltip(PointerEventData eventData, string tip);
        protected abstract void HideTooltip(PointerEventData eventData);

        public void OnPointerEnter(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.GazeOver(transform.position);

            const string toolTip = "Reset material";
            ShowTooltip(eventData, toolTip);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            HideTooltip(eventData);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            AudioFeedbackManager.Instance.Tap(transform.position);
            swapManager.ResetMaterial();
        }
    }
}
