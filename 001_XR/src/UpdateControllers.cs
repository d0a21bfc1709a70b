/// <summary>
/// Updates components on the canvas to attach to controllers
/// </summary>
using UnityEngine;
using Solrelia.OpenXR;

public class UpdateControllers : MonoBehaviour
{
    [SerializeField]
    private bool _keepObjectsOnSceneChange;

    [SerializeField]
    private Transform[] addToMenuController;

    [SerializeField]
    private Transform[] addToPointerController;

    [SerializeField]
    private Transform[] addToPointerControllerLaser;

    /// <summary>
    /// Array of objects that will be added to the pointer controller render model
    /// </summary>
    public Transform[] PointerOverlays => addToPointerController;
    /// <summary>
    /// Array of objects that will be added to the buttom controller render model
    /// </summary>
    public Transform[] MenuOverlays => addToMenuController;

    /// <summary>
    /// Reparents every overlay in the three arrays onto controller objects held by the
    /// GestureManager singleton, so that singleton must exist before this Awake runs. SetParent
    /// with worldPositionStays false keeps each widget's local position, rotation and scale, so
    /// offsets set in the editor become offsets from the controller.
    /// </summary>
    private void Awake()
    {
        // reparent overlay objects to the correct controller object
        Transform controller;
        controller = GestureManager.Instance.SecondaryControllerGestureHandler.transform;

        foreach (Transform widget in addToMenuController)
        {
            // When kept, widgets survive scene loads and OnDestroy leaves them in place, so they
            // persist along with the controllers.
            if (_keepObjectsOnSceneChange)
            {
                DontDestroyOnLoad(widget.gameObject);
            }
            widget.SetParent(controller, false);
        }

        // Pointer overlays and laser overlays both go to the primary controller, while menu
        // overlays went to the secondary one.
        controller = GestureManager.Instance.PrimaryControllerGestureHandler.transform;

        foreach (Transform widget in addToPointerController)
        {
            if (_keepObjectsOnSceneChange)
            {
                DontDestroyOnLoad(widget.gameObject);
            }
            widget.SetParent(controller, false);
        }

        controller = GestureManager.Instance.PrimaryControllerGestureHandler.transform;
        // The laser array may be left null and is then skipped.
        if (addToPointerControllerLaser != null)
        {
            foreach (Transform widget in addToPointerControllerLaser)
            {
                if (_keepObjectsOnSceneChange)
                {
                    DontDestroyOnLoad(widget.gameObject);
                }
                widget.SetParent(controller, false);
            }
        }
    }

    private void OnDestroy()
    {
        // The overlays now hang under the controllers, so destroying this component does not
        // remove them. They are destroyed here unless they were kept across scene loads.
        foreach (Transform widget in addToMenuController)
        {
            // Unity's null check also catches entries left empty and widgets that were already
            // destroyed.
            if (widget != null && !_keepObjectsOnSceneChange)
            {
                // Deactivating first hides the widget immediately, because Destroy only takes
                // effect at the end of the current frame.
                widget.gameObject.SetActive(false);
                Destroy(widget.gameObject);
            }
        }

        foreach (Transform widget in addToPointerController)
        {
            if (widget != null && !_keepObjectsOnSceneChange)
            {
                widget.gameObject.SetActive(false);
                Destroy(widget.gameObject);
            }
        }

        if (addToPointerControllerLaser != null)
        {
            foreach (Transform widget in addToPointerControllerLaser)
            {
                if (widget != null && !_keepObjectsOnSceneChange)
                {
                    widget.gameObject.SetActive(false);
                    Destroy(widget.gameObject);
                }
            }
        }
    }
}
