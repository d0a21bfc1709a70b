using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Allows you to enable/disable components or gameobjects when the user hovers over
/// an UI element with this component attached to it.
/// Required Unity Event System and a sprite 3D Raycaster to be in the scene.
/// </summary>
public class EnableOtherOnHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    /// <summary>
    /// While true, hover still updates the tracked state but the managed objects are left
    /// unchanged.
    /// </summary>
    public bool MuteHoverOverResponse { get; set; }

    [SerializeField]
    private List<GameObject> gameObjectsToSetActiveOnHover;

    [SerializeField]
    private List<Behaviour> componentsToEnableOnHover;

    [SerializeField]
    private bool _invertedBehaviour;

    private bool _isHoveredOver;

    #region Standard Method Overrides

    /// <summary>
    /// Applies the resting state at start, which the inverted flag can turn into active.
    /// </summary>
    private void Awake()
    {
        SetManagedObjectsStates(_isHoveredOver);
    }

    private void OnDestroy()
    {
        // Passes false, so with the inverted flag set the managed objects end up active.
        SetManagedObjectsStates(false);
    }

    #endregion //Standard Method Overrides

    #region Pointer Event System

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isHoveredOver = true;

        if (MuteHoverOverResponse)
        {
            return;
        }

        SetManagedObjectsStates(true);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isHoveredOver = false;

        if (MuteHoverOverResponse)
        {
            return;
        }

        SetManagedObjectsStates(false);
    }

    #endregion //Pointer Event System Methods

    public void SetManagedObjectsStates(bool active)
    {
        // The inverted flag shows objects when not hovered and hides them while hovered.
        bool result = _invertedBehaviour ? !active : active;

        // Every list entry must be non-null. A destroyed entry throws here.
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
