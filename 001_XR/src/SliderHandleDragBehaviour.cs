using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;

/// <summary>
/// Use this component on the sliders handle to detect whether it has begun being dragged.
/// </summary>
public class SliderHandleDragBehaviour : MonoBehaviour, IEndDragHandler, IBeginDragHandler
{
    [SerializeField]
    private UnityEvent BeginDragCallback;

    [SerializeField]
    private UnityEvent EndDragCallback;

    #region Drag Event System

    public void OnBeginDrag(PointerEventData eventData)
    {
        if (BeginDragCallback != null)
        {
            BeginDragCallback.Invoke();
        }
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        if (EndDragCallback != null)
        {
            EndDragCallback.Invoke();
        }
    }

    #endregion //Drag Event System
}
