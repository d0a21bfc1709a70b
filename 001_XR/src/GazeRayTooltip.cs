/*
 * Shows a text tooltip after a delay and hides it after a set time, using a two-stage timer that
 * Update checks each frame. ShowTooltip sets the text and facing, sets a deadline and enables the
 * component. Update turns a passed delay deadline into a visible tooltip with a show deadline,
 * then hides the tooltip when that deadline passes. HideTooltip clears both deadlines and disables
 * the component, so Update stops running until the next ShowTooltip.
 */
using TMPro;
using Solrelia.OpenXR;
using UnityEngine;
using XR.General;

public class GazeRayTooltip : MonoBehaviour
{
	#region Serialised Fields

	[SerializeField]
	private float offsetPercent;

	[Tooltip("The root object for displaying tooltips.")]
	[SerializeField]
	private GameObject toolTipRoot;

	[SerializeField]
	private LookAtCamera _lookAtCamera;

	[SerializeField]
	private float tooltipDelayTime = 1.0f;

	[SerializeField]
	private float tooltipShowTime = 5.0f;

	[Tooltip("The tooltip text object.")]
	[SerializeField]
	private TextMeshProUGUI toolTipText;
	#endregion Serialised Fields

	#region Data Members

	public GazeRayHandler GazeRayHandler;

	/// <summary>
	/// A zero deadline means that stage is inactive; otherwise it holds a Time.time value to wait
	/// for.
	/// </summary>
	private float _tipDelayTime = 0;
	private float _tipShowTime = 0;
	private bool _tooltipBehaviourEnabled = true;
	#endregion Data Members

	#region Methods

	public void HideTooltip()
	{
		try
		{
			_tipDelayTime = 0;
			_tipShowTime = 0;
			toolTipRoot.SetActive(false);
			enabled = false;
		}
		catch (System.Exception e)
		{
			Debug.LogError("Exception: " + e.Message);
		}
	}

	public void ShowTooltip(string tip, bool isFollowingUser = true)
	{

		if (!_tooltipBehaviourEnabled)
		{
			return;
		}

		toolTipText.text = tip;

		_lookAtCamera.enabled = isFollowingUser;

		// When the tooltip is not following the user, it faces along the gaze hit normal instead.
		if (!isFollowingUser)
		{
			toolTipRoot.transform.forward = GazeRayHandler.Normal;
		}

		// An already visible tooltip skips the delay and only has its display time extended from
		// now.
		if (toolTipRoot.activeInHierarchy)
		{
			_tipShowTime = Time.time + tooltipShowTime;
		}
		else
		{
			_tipDelayTime = Time.time + tooltipDelayTime;
		}

		enabled = true;
	}

	public void SetTooltipBehaviourEnabled(bool enabled)
	{
		_tooltipBehaviourEnabled = enabled;

		HideTooltip();
	}

	#endregion Methods

	#region Monobehaviour Methods

	private void Update()
	{
		if (_tipDelayTime > 0 && Time.time > _tipDelayTime)
		{
			_tipDelayTime = 0;
			_tipShowTime = Time.time + tooltipShowTime;

			// Pushes the tooltip out along local z to a fraction of the gaze hit distance, e.g.
			// distance 4 and offsetPercent 0.25 give z = 1.
			if (offsetPercent > 0)
			{

				var localPosition = transform.localPosition;
				localPosition.z = GazeRayHandler.Distance * offsetPercent;
				transform.localPosition = localPosition;
			}

			toolTipRoot.SetActive(true);
		}


		if (_tipShowTime > 0 && Time.time > _tipShowTime)
		{
			_tipShowTime = 0;

			toolTipRoot.SetActive(false);
		}
	}

	#endregion Monobehaviour Methods
}
