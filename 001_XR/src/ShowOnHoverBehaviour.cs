using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Shows the given objects while the pointer is over this UI element and hides them when it
/// leaves. While the behaviour is disabled, hovering shows nothing.
/// </summary>
public class ShowOnHoverBehaviour : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField]
    private List<GameObject> _objectsToShow = new List<GameObject>();

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        SetObjectsActive(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        HideObjects();
    }

    /// <summary>
    /// Hides the objects at once, whether or not the pointer is still over the element.
    /// </summary>
    public void HideObjects()
    {
        SetObjectsActive(false);
    }

    private void SetObjectsActive(bool active)
    {
        foreach (var shownObject in _objectsToShow)
        {
            if (shownObject != null)
            {
                shownObject.SetActive(active);
            }
        }
    }

    private void Awake()
    {
        HideObjects();
    }

    private void OnDisable()
    {
        HideObjects();
    }
}
