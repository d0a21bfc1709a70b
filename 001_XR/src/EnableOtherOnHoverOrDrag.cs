/*
 * Shows or hides a set of GameObjects and Behaviours while a UI element is hovered over or
 * dragged, driven by the event system's pointer-enter, pointer-exit, begin-drag and end-drag
 * callbacks. Each callback updates only its own flag and then recomputes the shared state from
 * both flags, so the order in which hover and drag events arrive does not change the result.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Allows you to enable/disable components or gameobjects when the user hovers over or is
/// dragging an UI element with this component attached to it.
/// Requires the Unity Event System and Sprite 3D Raycaster in the scene to work.
/// </summary>
public class EnableOtherOnHoverOrDrag : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IBeginDragHandler, IEndDragHandler
{
    [SerializeField]
    private List<GameObject> gameObjectsToSetActiveOnHover;

    [SerializeField]
    private List<Behaviour> componentsToEnableOnHover;

    [SerializeField]
    private bool _invertedBehaviour;

    private bool _isHoveredOver;
    private bool _isDragging;

    #region Standard Method Overrides

    private void Awake()
    {
        UpdateManagedObjectsStates();
    }

    /// <summary>
    /// Clearing both flags first makes the final state the idle one: inactive, or active when the
    /// behaviour is inverted.
    /// </summary>
    private void OnDestroy()
    {
        _isHoveredOver = false;
        _isDragging = false;
        UpdateManagedObjectsStates();
    }

    #endregion //Standard Methods Overrides

    #region Pointer Event System

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHoveredOver = true;
        UpdateManagedObjectsStates();
    }

    /// <summary>
    /// Leaving the element mid-drag keeps the objects on, because the drag flag stays true until
    /// OnEndDrag.
    /// </summary>
    public void OnPointerExit(PointerEventData eventData)
    {
        _isHoveredOver = false;
        UpdateManagedObjectsStates();
    }

    public void OnBeginDrag(PointerEventData eventData)
    {
        _isDragging = true;
        UpdateManagedObjectsStates();
    }

    public void OnEndDrag(PointerEventData eventData)
    {
        _isDragging = false;
        UpdateManagedObjectsStates();
    }

    #endregion //Pointer Event System methods

    public void UpdateManagedObjectsStates()
    {
        // Example: dragging with the pointer already outside and inversion on gives true, then
        // false, so the objects are hidden.
        bool result = false;
        if(_isDragging)
        {
            result = true;
        }
        else if(_isHoveredOver)
        {
            result = true;
        }

        if(_invertedBehaviour)
        {
            result = !result;
        }

        foreach (var gameObject in gameObjectsToSetActiveOnHover)
        {
            gameObject.SetActive(result);
        }

        foreach (var component in componentsToEnableOnHover)
        {
            component.enabled = result;
        }
    }
}
