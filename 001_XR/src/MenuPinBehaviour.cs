using System.Collections;
using UnityEngine;

/// <summary>
/// Behaviour for locating the controller tutorial menu in a fixed position in space during free movement
/// </summary>
public class MenuPinBehaviour : MonoBehaviour
{
    public static MenuPinBehaviour Instance { get; private set; }
    public bool IsPinned { get; private set; }

    private bool _isAnimating;

    /// <summary>
    /// Detach the widget panel from the primary controller
    /// </summary>
    public void Pin()
    {
        if (!IsPinned)
        {
            IsPinned = true;
            // Pinning stops any running unpin animation; the coroutine sees the flag cleared and
            // exits on its next frame without moving the panel further.
            if (_isAnimating)
            {
                _isAnimating = false;
            }

            // Keeping world position leaves the panel where the user saw it when pinned.
            transform.SetParent(null, true);
        }
    }

    /// <summary>
    /// Parent the widget panel back to the primary controller and smoothly animate it back into position
    /// and rotate it forward so that the user can begin using the controller associated with the widget panel
    /// </summary>
    public void Unpin()
    {
        if (IsPinned)
        {
            IsPinned = false;
            // Reparents to the secondary controller while keeping the world pose, so the panel
            // starts from where it was pinned and the coroutine eases its local pose to zero.
            transform.SetParent(Solrelia.OpenXR.GestureManager.Instance.SecondaryControllerGestureHandler.transform, true);

            // Only one animation coroutine may run at a time.
            if (!_isAnimating)
            {
                _isAnimating = true;
                StartCoroutine(PositionAnimation());
            }
        }
    }

    /// <summary>
    /// Animation coroutine to oversee unpinning animations of the controller tutorial menu
    /// </summary>
    /// <returns>Coroutine IEnumerator</returns>
    private IEnumerator PositionAnimation()
    {
        Vector3 targetPostion = Vector3.zero;
        Vector3 velocity = Vector3.zero;

        Quaternion startRotation = transform.localRotation;
        Quaternion targetRotation = Quaternion.identity;
        float t = 0;

        bool isMoving = true;
        bool isRotaing = true;

        // Position and rotation finish separately; the loop ends when both are done or when Pin
        // clears the flag.
        while (_isAnimating && (isMoving || isRotaing))
        {
            if (isMoving)
            {
                // Snaps to the target once within 1 cm so SmoothDamp does not creep forever.
                if (Vector3.Distance(transform.localPosition, targetPostion) > 0.01f)
                {
                    transform.localPosition = Vector3.SmoothDamp(transform.localPosition, targetPostion, ref velocity, 0.2f);
                }
                else
                {
                    isMoving = false;
                    transform.localPosition = targetPostion;
                }
            }

            if (isRotaing)
            {
                if (t < 1)
                {
                    // Rotation takes about half a second, since t grows by twice the frame time;
                    // at 90 fps t reaches 1 after 45 frames.
                    t += Time.deltaTime * 2;
                    transform.localRotation = Quaternion.Lerp(startRotation, targetRotation, t);
                }
                else
                {
                    isRotaing = false;
                    transform.localRotation = targetRotation;
                }
            }

            yield return null;
        }

        _isAnimating = false;
    }

    private void Awake()
    {
        // The first instance wins; later copies remove only this component, not their GameObject.
        if (Instance == null)
        {
            Instance = this;
        }
        else
        {
            Destroy(this);
        }
    }
}
