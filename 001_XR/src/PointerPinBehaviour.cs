/*
 * Drives one placed pin: it shows a name canvas once gaze has rested on the pin for a delay and
 * hides it when gaze leaves. It keeps the pin's size steady against the scaling of the model it
 * sits in by following the root view model's scale events. It also passes the pin's colour and
 * tooltip to an optional minimap element. Start must capture the original scales before
 * subscribing, because every scale adjustment multiplies from them.
 */
using TMPro;
using System.Collections;
using UnityEngine;
using XR.General;
using XR.CADModel;

/// <summary>
/// Simple handler class for the CAD pointer pin prefab and its behaviours and pin name display.
/// </summary>
public class PointerPinBehaviour : MonoBehaviour, IGazeEnterExitHandler
{
    [SerializeField]
    private Transform _pointerPinNameAnchor = null;
    [SerializeField]
    private GameObject _pointerPinNameCanvas = null;
    [SerializeField]
    private TextMeshProUGUI _pointerPinName = null;
    [SerializeField]
    private LookAtCamera _lookAtCamera = null;
    [SerializeField]
    private float _delayTime = 0.5f;

    private bool _hovered = false;
    /// <summary>
    /// Set only by SetPointerPinName, and lets gaze show the name regardless of placement mode or
    /// presenter role.
    /// </summary>
    private bool _isClientPin = false;
    /// <summary>
    /// Both stay zero until Start copies them, so AdjustPinScale relies on Start having run first.
    /// </summary>
    private Vector3 _originalPointerScale = Vector3.zero;
    private Vector3 _originalTooltipScale = Vector3.zero;
    /// <summary>
    /// Kept so that unsubscribing reaches the same view model the handler was added to.
    /// </summary>
    private CADModelViewModel _scaleActionSubscriptionReference = null;

    /// <summary>
    /// Sets the pointer name displayed above the pin
    /// </summary>
    /// <param name="username">The username to be set and displayed above the pin</param>
    public void SetPointerPinName(string username)
    {
        _isClientPin = true;
        _pointerPinName.text = username;
        var minimapElement = GetComponent<Solrelia.Minimap.MinimapElement>();
        if (minimapElement != null)
        {
            minimapElement.SetElementTooltip("Pin", username);
        }
    }

    public void SetMaterial(Material pinMaterial)
    {
        GetComponentInChildren<MeshRenderer>().material = pinMaterial;
        var minimapElement = GetComponent<Solrelia.Minimap.MinimapElement>();
        if (minimapElement != null)
        {
            minimapElement.SetElementColor(pinMaterial.color);
        }
    }

    public void SetAsLocalPin()
    {
        var minimapElement = GetComponent<Solrelia.Minimap.MinimapElement>();
        if (minimapElement != null)
        {
            minimapElement.SetElementTooltip("Pin", "Placed by you");
        }
    }

    public void OnGazeEnter(IGazeRay args)
    {
        // A pin without an assigned name shows its name only while placement is active and the
        // local user is not presenter. A null MultiUserManager counts as not presenter.
        if (!_isClientPin && (!PointerPlacementBehaviour.Instance.Active || (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)))
        {
            return;
        }

        BeginDisplayingName();
    }

    public void OnGazeExit(IGazeRay args)
    {
        BeginHidingName();
    }

    public string GetName()
    {
        return name;
    }

    public void SubscribeToCADAction()
    {
        // Only the topmost object is searched, so if it has no view model the pin never rescales.
        CADModelViewModel referenceViewModel = transform.root.GetComponent<CADModelViewModel>();

        if (referenceViewModel != null)
        {
            referenceViewModel.OnScaleChanged += AdjustPinScale;
            _scaleActionSubscriptionReference = referenceViewModel;
            // Applies the current scale at once, using only its x component.
            AdjustPinScale(referenceViewModel.transform.localScale.x);
        }
    }

    public void UnsubscribeFromCADAction()
    {
        // The reference is not cleared, but removing a handler that is already absent has no
        // effect.
        if (_scaleActionSubscriptionReference != null)
        {
            _scaleActionSubscriptionReference.OnScaleChanged -= AdjustPinScale;
        }
    }

    private void BeginDisplayingName()
    {
        _hovered = true;
        _lookAtCamera.enabled = true;
        StartCoroutine(ShowPointerName());
    }

    private void BeginHidingName()
    {
        _hovered = false;
        _lookAtCamera.enabled = false;
        _pointerPinNameCanvas.SetActive(value: false);
    }

    private IEnumerator ShowPointerName()
    {
        float remainingTimeToShow = _delayTime;

        // Counts down with frame time and stops early if gaze leaves. With 0.5 seconds at 60
        // frames per second this takes about 30 frames.
        while (remainingTimeToShow > 0.0f && _hovered)
        {
            remainingTimeToShow -= Time.deltaTime;

            yield return null;
        }

        // Gaze may have left during the wait, so the canvas opens only if the pin is still
        // hovered.
        if (_hovered)
        {
            _pointerPinNameCanvas.SetActive(value: true);
        }
    }

    private IEnumerator ForcedCanvasClose()
    {
        // Waits until the end of the frame in which the pin was enabled, then closes the canvas if
        // it is still open and not hovered.
        yield return new WaitForEndOfFrame();

        if (_pointerPinNameCanvas.activeInHierarchy && !_hovered)
        {
            _pointerPinNameCanvas.SetActive(value: false);
        }
    }

    private void AdjustPinScale(float scale)
    {
        // Guards the 1/scale division below against zero and negative values.
        if (scale <= 0.0f)
        {
            Debug.LogError("PointerPinBehaviour AdjustPinScale");
            return;
        }

        // For example, a model scale of 2 gives a pin at half its original local scale, and the
        // label anchor stays at its original scale. A scale of 0.5 keeps the pin at its original
        // scale and doubles the anchor. A scale of exactly 1 restores both.
        Vector3 newScale = new Vector3(1.0f / scale, 1.0f / scale, 1.0f / scale);

        if (scale > 1.0f)
        {
            transform.localScale = Vector3.Scale(_originalPointerScale, newScale);
            if (_pointerPinNameAnchor != null)
            {
                _pointerPinNameAnchor.localScale = _originalTooltipScale;
            }
            return;
        }

        transform.localScale = _originalPointerScale;

        if (_pointerPinNameAnchor != null)
        {
            _pointerPinNameAnchor.localScale = Vector3.Scale(_originalTooltipScale, newScale);
        }
    }

    private void OnEnable()
    {
        StartCoroutine(ForcedCanvasClose());
    }

    private void Start()
    {
        _originalPointerScale = transform.localScale;

        if (_pointerPinNameAnchor != null)
        {
            _originalTooltipScale = _pointerPinNameAnchor.localScale;
        }

        // Subscribing last makes sure the first AdjustPinScale call reads scales that have already
        // been captured.
        SubscribeToCADAction();
    }

    private void OnDestroy()
    {
        UnsubscribeFromCADAction();
    }
}
