using System.Collections;
using UnityEngine;

/// <summary>
/// View model for the controller overlay.
/// </summary>
public class ControllerOverlayViewModel : MonoBehaviour
{
	#region Serialised Fields

	/// <summary>
	/// Defines the controller.
	/// </summary>
	[SerializeField]
	private ControllerType _controllerType;

	#endregion Serialised Fields

	#region Data Members

	[Header("Settings")]
	[Tooltip("The material colour when enabled.")]
	[SerializeField]
	private Color enabledColour = Color.white;

	[Tooltip("The material colour when disabled.")]
	[SerializeField]
	private Color disabledColour = new Color(0.78f, 0.78f, 0.78f, 0.1f);

	[Tooltip("The speed of the colour transition.")]
	[SerializeField]
	private float changeSpeed = 2.0f;

	[Header("Overlays")]
	[SerializeField]
	private Renderer fullRenderer;
	[SerializeField]
	private Renderer upperRenderer;
	[SerializeField]
	private Renderer lowerRenderer;
	[SerializeField]
	private Renderer leftGripRenderer;
	[SerializeField]
	private Renderer rightGripRenderer;

	[Header("Data Sets")]
	[SerializeField]
	private OverlayData[] overlayData;

	private int _activeSet = -1;
	private bool _changeUpper = false;
	private float _upperValue;
	private Color _upperFrom;
	private Color _upperTo;

	private bool _changeLower = false;
	private float _lowerValue;
	private Color _lowerFrom;
	private Color _lowerTo;

	private bool _changeTouchpad = false;
	private bool _isTouchpadEnabled = false;
	private float _touchpadValue;
	private Color _touchpadFrom;
	private Color _touchpadTo;

	private bool _changeGrip = false;
	private bool _isGripEnabled = false;
	private float _gripValue;
	private Color _gripFrom;
	private Color _gripTo;

	private bool _activeStateBeforeOverlayMenuEnabled;
	#endregion Data Members

	#region Properties

	/// <summary>
	/// Gets the name of the overlay that is loaded.
	/// </summary>
	public string ActiveOverlay
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets if the upper button is enabled.
	/// </summary>
	public bool IsUpperEnabled
	{
		get;
		private set;
	}

	/// <summary>
	/// Gets if the lower button is enabled.
	/// </summary>
	public bool IsLowerEnabled
	{
		get;
		private set;
	}

	#endregion Properties

	#region Methods

	/// <summary>
	/// Sets the state of the upper button.
	/// </summary>
	/// <param name="isEnabled">If the upper button is enabled.</param>
	public void SetUpperState(bool isEnabled)
	{
		// Every setter below returns early until SetOverlayDataSet has found a named data set,
		// since they all index overlayData with _activeSet.
		if (_activeSet < 0)
		{
			return;
		}

		// Only a real change starts a fade; the start colour is read from the material so a fade
		// picks up from whatever colour is currently shown.
		if (IsUpperEnabled != isEnabled)
		{
			IsUpperEnabled = isEnabled;
			_upperFrom = overlayData[_activeSet].upperFull.color;
			_upperTo = isEnabled ? enabledColour : disabledColour;

			// A fade is already running, so its progress is mirrored rather than restarted. For
			// example, 0.3 of the way to enabled becomes 0.7 towards disabled, so the remaining
			// fade covers roughly the distance already travelled.
			if (_changeUpper)
			{
				_upperValue = 1.0f - _upperValue;
			}
			else if (gameObject != null && gameObject.activeInHierarchy)
			{
				StartCoroutine(AnimateUpper());
			}
		}
	}

	/// <summary>
	/// Sets the state of the lower button.
	/// </summary>
	/// <param name="isEnabled">If the lower button is enabled.</param>
	public void SetLowerState(bool isEnabled)
	{
		if (_activeSet < 0)
		{
			return;
		}

		// Overlays without a split touchpad have no lower material, so the lower state is left
		// unchanged for them.
		if (IsLowerEnabled != isEnabled && overlayData[_activeSet].lower != null)
		{
			IsLowerEnabled = isEnabled;
			_lowerFrom = overlayData[_activeSet].lower.color;
			_lowerTo = isEnabled ? enabledColour : disabledColour;

			if (_changeLower)
			{
				_lowerValue = 1.0f - _lowerValue;
			}
			else if (gameObject != null && gameObject.activeInHierarchy)
			{
				StartCoroutine(AnimateLower());
			}
		}
	}

	/// <summary>
	/// Sets the state of the overlay when the controller's face is pressed.
	/// </summary>
	/// <param name="isEnabled">If in the pressed state.</param>
	public void SetTouchpadState(bool isEnabled)
	{
		if (_activeSet < 0)
		{
			return;
		}

		if (_isTouchpadEnabled != isEnabled)
		{
			_isTouchpadEnabled = isEnabled;
			// The touchpad fades the same upperFull material as the upper button, so whichever
			// fade runs last decides the colour.
			_touchpadFrom = overlayData[_activeSet].upperFull.color;
			_touchpadTo = isEnabled ? enabledColour : disabledColour;

			if (_changeTouchpad)
			{
				_touchpadValue = 1.0f - _touchpadValue;
			}
			else if (gameObject != null && gameObject.activeInHierarchy)
			{
				StartCoroutine(AnimateTouchpad());
			}
		}
	}

	/// <summary>
	/// Sets the state of the grip.
	/// </summary>
	/// <param name="isEnabled">If the grip is enabled.</param>
	public void SetGripState(bool isEnabled)
	{
		if (_activeSet < 0)
		{
			return;
		}

		if (_isGripEnabled != isEnabled)
		{
			_isGripEnabled = isEnabled;
			_gripFrom = overlayData[_activeSet].grip.color;
			_gripTo = isEnabled ? enabledColour : disabledColour;

			if (_changeGrip)
			{
				_gripValue = 1.0f - _gripValue;
			}
			else if (gameObject != null && gameObject.activeInHierarchy)
			{
				StartCoroutine(AnimateGrip());
			}

			// The grip renderers are shown when the grip is enabled. They are only hidden again
			// for GripOn.Never sets, so the other modes keep them visible at the disabled colour.
			if (isEnabled && !leftGripRenderer.gameObject.activeSelf)
			{
				leftGripRenderer.gameObject.SetActive(true);
				rightGripRenderer.gameObject.SetActive(true);
			}
			else if (!isEnabled && leftGripRenderer.gameObject.activeSelf && overlayData[_activeSet].gripOn == GripOn.Never)
			{
				leftGripRenderer.gameObject.SetActive(false);
				rightGripRenderer.gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// Disables the overlay.
	/// </summary>
	public void Disable()
	{
		// Disable the view model.
		enabled = false;

		// Clearing the flags makes any running fade loop exit on its next frame, so it cannot
		// overwrite the disabled colours set below.
		_changeUpper = false;
		_changeLower = false;
		_changeTouchpad = false;
		_changeGrip = false;

		// Set to disabled colours.
		if (_activeSet >= 0)
		{
			overlayData[_activeSet].upperFull.color = disabledColour;
			if (overlayData[_activeSet].split == TouchpadSplit.Horizontal)
			{
				overlayData[_activeSet].lower.color = disabledColour;
			}
			overlayData[_activeSet].grip.color = disabledColour;
		}
	}

	/// <summary>
	/// Enables the ControllerOverlayViewModel.
	/// </summary>
	public void Enable()
	{
		enabled = true;
	}

	/// <summary>
	/// Sets the current active overlay data set.
	/// When the active overlay is toggled on (isActive = true) the current overlay will be hidden and the
	/// new overlay will show.  When an overlay is toggled off (isActive = false) the active overlay will be
	/// set to null and the overlay will hide.
	/// </summary>
	/// <param name="overlayName">The name of the new active overlay.</param>
	/// <param name="isActive">If the named overlay is active.</param>
	/// <param name="forceSwap">Ignors if the overlay is already active to allow the current overlay to be swapped.</param>
	public void SetOverlayDataSet(string overlayName, bool isActive, bool forceSwap = false)
	{
		// Only allow this if no overlay is loaded.
		if (ActiveOverlay != null && ActiveOverlay != overlayName && !forceSwap)
		{
			return;
		}

		// When toggling off the current overlay, clear the overlay name.
		if (ActiveOverlay == overlayName | forceSwap)
		{
			if (!isActive)
			{
				overlayName = string.Empty;
			}
		}

		// Find the named dataset.
		_activeSet = -1;
		if (!string.IsNullOrEmpty(overlayName))
		{
			// The first set with a matching name wins, and an unknown name leaves _activeSet at
			// -1, which is handled as turning the overlay off.
			for (var i = 0; i < overlayData.Length; i++)
			{
				if (overlayData[i].overlayName == overlayName)
				{
					_activeSet = i;
					break;
				}
			}
		}

		// All fade flags and button states are reset, so the next Set*State call on the new set
		// always counts as a change.
		_changeUpper = false;
		_changeLower = false;
		_changeTouchpad = false;
		_changeGrip = false;
		IsLowerEnabled = false;
		IsUpperEnabled = false;
		_isTouchpadEnabled = false;
		_isGripEnabled = false;

		if (_activeSet >= 0)
		{
			ActiveOverlay = overlayName;

			// Initialise data set.
			overlayData[_activeSet].upperFull.color = disabledColour;
			// For GripOn.Never the grip materials are still assigned while hidden, so SetGripState
			// can show them later with the right material.
			if (overlayData[_activeSet].gripOn == GripOn.Never)
			{
				leftGripRenderer.gameObject.SetActive(false);
				rightGripRenderer.gameObject.SetActive(false);
				leftGripRenderer.sharedMaterial = overlayData[_activeSet].grip;
				rightGripRenderer.sharedMaterial = overlayData[_activeSet].grip;
			}
			else
			{
				overlayData[_activeSet].grip.color = overlayData[_activeSet].gripOn == GripOn.Always ? enabledColour : disabledColour;
				leftGripRenderer.sharedMaterial = overlayData[_activeSet].grip;
				rightGripRenderer.sharedMaterial = overlayData[_activeSet].grip;
				leftGripRenderer.gameObject.SetActive(true);
				rightGripRenderer.gameObject.SetActive(true);
			}

			if (overlayData[_activeSet].split == TouchpadSplit.Horizontal)
			{
				overlayData[_activeSet].lower.color = disabledColour;
				upperRenderer.sharedMaterial = overlayData[_activeSet].upperFull;
				lowerRenderer.sharedMaterial = overlayData[_activeSet].lower;
				fullRenderer.gameObject.SetActive(false);
				upperRenderer.gameObject.SetActive(true);
				lowerRenderer.gameObject.SetActive(true);

			}
			else
			{
				fullRenderer.sharedMaterial = overlayData[_activeSet].upperFull;
				upperRenderer.sharedMaterial = null;
				lowerRenderer.sharedMaterial = null;
				upperRenderer.gameObject.SetActive(false);
				lowerRenderer.gameObject.SetActive(false);
				fullRenderer.gameObject.SetActive(true);
			}

			// Activate if not already activated.
			if (!gameObject.activeSelf && ControllerModelEnabled())
			{
				gameObject.SetActive(true);
				return;
			}

			// Apply the correct touchpad state.
			overlayData[_activeSet].upperFull.color = disabledColour;
		}
		else
		{
			ActiveOverlay = null;
			// Deactivate if activated.
			if (this != null && gameObject.activeSelf)
			{
				gameObject.SetActive(false);
			}
		}
	}

	/// <summary>
	/// This method is used from the UI to toggle the overlay.
	/// It will only show an overlay if one has been selected.
	/// </summary>
	/// <param name="active">If the overlay is active.</param>
	public void SetOverlayVisibilityState(bool active)
	{
		if (active)
		{
			// Showing is refused when no overlay is loaded, so the UI cannot reveal empty
			// renderers.
			if (ActiveOverlay != null)
			{
				gameObject.SetActive(active);
			}
		}
		else
		{
			gameObject.SetActive(active);
		}
	}

	/// <summary>
	/// At the default changeSpeed of 2 a fade takes about half a second. The value can overshoot 1
	/// by up to one frame's step, and Color.Lerp clamps it.
	/// </summary>
	private IEnumerator AnimateUpper()
	{
		_changeUpper = true;
		_upperValue = 0.0f;

		while (_changeUpper)
		{
			_upperValue += Time.deltaTime * changeSpeed;
			overlayData[_activeSet].upperFull.color = Color.Lerp(_upperFrom, _upperTo, _upperValue);
			// In GripOn.WithUpper mode the grip follows the upper button's fade. AnimateGrip
			// writes the same material, so whichever runs later in a frame wins.
			if (overlayData[_activeSet].gripOn == GripOn.WithUpper)
			{
				overlayData[_activeSet].grip.color = Color.Lerp(_upperFrom, _upperTo, _upperValue);
			}

			if (_upperValue >= 1.0f)
			{
				_changeUpper = false;
			}
			else
			{
				yield return null;
			}
		}
	}

	private IEnumerator AnimateLower()
	{
		_changeLower = true;
		_lowerValue = 0.0f;

		while (_changeLower)
		{
			_lowerValue += Time.deltaTime * changeSpeed;
			overlayData[_activeSet].lower.color = Color.Lerp(_lowerFrom, _lowerTo, _lowerValue);
			if (overlayData[_activeSet].gripOn == GripOn.WithLower)
			{
				overlayData[_activeSet].grip.color = Color.Lerp(_lowerFrom, _lowerTo, _lowerValue);
			}

			if (_lowerValue >= 1.0f)
			{
				_changeLower = false;
			}
			else
			{
				yield return null;
			}
		}
	}

	private IEnumerator AnimateTouchpad()
	{
		_changeTouchpad = true;
		_touchpadValue = 0.0f;

		while (_changeTouchpad)
		{
			_touchpadValue += Time.deltaTime * changeSpeed;
			var colour = Color.Lerp(_touchpadFrom, _touchpadTo, _touchpadValue);
			overlayData[_activeSet].upperFull.color = colour;

			if (_touchpadValue >= 1.0f)
			{
				_changeTouchpad = false;
			}
			else
			{
				yield return null;
			}
		}
	}

	private IEnumerator AnimateGrip()
	{
		_changeGrip = true;
		_gripValue = 0.0f;

		while (_changeGrip)
		{
			_gripValue += Time.deltaTime * changeSpeed;
			overlayData[_activeSet].grip.color = Color.Lerp(_gripFrom, _gripTo, _gripValue);

			if (_gripValue >= 1.0f)
			{
				_changeGrip = false;
			}
			else
			{
				yield return null;
			}
		}
	}

	/// <summary>
	/// The active state is remembered while the overlay menu is open, so closing the menu only
	/// restores an overlay that was visible before.
	/// </summary>
	private void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
	{
		if (overlayMenuActive)
		{
			_activeStateBeforeOverlayMenuEnabled = gameObject.activeSelf;
			gameObject.SetActive(false);
		}
		else
		{
			if (_activeStateBeforeOverlayMenuEnabled)
			{
				gameObject.SetActive(true);
			}
		}
	}

	private bool ControllerModelEnabled()
	{
		switch (_controllerType)
		{
			case ControllerType.Pointer:
				// The pointer overlay follows the right-hand controller and the menu overlay
				// follows the left-hand one.
				return Solrelia.OpenXR.SolreliaControllerManager.Instance.ControllerEnabled(Solrelia.OpenXR.ControllerHandedness.Right);

			case ControllerType.Menu:
				return Solrelia.OpenXR.SolreliaControllerManager.Instance.ControllerEnabled(Solrelia.OpenXR.ControllerHandedness.Left);

			default:
				Debug.LogError("In ControllerOverlayViewModel, ControllerModelEnabled with unknown controller type");
				return false;
		}
	}

	#endregion Methods

	#region MonoBehaviour Methods

	private void Awake()
	{
		// Add the event handler for the overlay menu being shown.
		OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;

		// This is always true in Awake. Renderers are cleared and the object hidden until an
		// overlay is chosen.
		if (_activeSet < 0)
		{
			// Reset the materials for this overlay.
			if (fullRenderer != null)
			{
				fullRenderer.sharedMaterial = null;
			}
			if (upperRenderer != null)
			{
				upperRenderer.sharedMaterial = null;
			}
			if (lowerRenderer != null)
			{
				lowerRenderer.sharedMaterial = null;
			}
			if (leftGripRenderer != null)
			{
				leftGripRenderer.sharedMaterial = null;
			}
			if (rightGripRenderer != null)
			{
				rightGripRenderer.sharedMaterial = null;
			}
			gameObject.SetActive(false);
		}

		// Create the instance for each material.
		foreach (var set in overlayData)
		{
			set.Initialise();
		}
	}

	private void OnDisable()
	{
		// Fades stop with the object, so each running fade is finished at its target colour.
		if (_activeSet < 0)
		{
			return;
		}

		if (_changeUpper)
		{
			_changeUpper = false;
			overlayData[_activeSet].upperFull.color = _upperTo;
			if (overlayData[_activeSet].gripOn == GripOn.WithUpper)
			{
				overlayData[_activeSet].grip.color = _upperTo;
			}
		}

		if (_changeLower)
		{
			_changeLower = false;
			overlayData[_activeSet].lower.color = _lowerTo;
			if (overlayData[_activeSet].gripOn == GripOn.WithLower)
			{
				overlayData[_activeSet].grip.color = _lowerTo;
			}
		}

		if (_changeTouchpad)
		{
			_changeTouchpad = false;
			overlayData[_activeSet].upperFull.color = _touchpadTo;
		}

		if (_changeGrip)
		{
			_changeGrip = false;
			overlayData[_activeSet].grip.color = _gripTo;
		}
	}

	private void OnDestroy()
	{
		// Remove the event handler for the overlay menu being shown or hidden.
		OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
	}

	#endregion MonoBehaviour Methods
}
