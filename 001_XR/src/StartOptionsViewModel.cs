/*
 * Start screen panel for opening the settings or web service panels and for starting a single or
 * multi user session through the StartUpManager passed to Show. The multi user button is
 * interactable only while signed in. That state is tracked through the sign-in panel's callback
 * and refreshed after web service changes are applied.
 */
using UnityEngine;
using XR.External;
using XR.StartUp;

/// <summary>
/// Options view model for single and multi user startup.
/// </summary>
public class StartOptionsViewModel : MonoBehaviour
{
	#region Serialised Fields

	[SerializeField]
	private ButtonBehaviour multiUserButton;

	[SerializeField]
	private XR.ModelSelect.SettingsViewModel settingsVM;

	[SerializeField]
	private SignInViewModel signInVM;

	[SerializeField]
	private WebServiceViewModel webServiceVM;
	#endregion Serialised Fields

	#region Data Members

	private StartUpManager _startUpManager;
	#endregion Data Members

	#region Methods

	/// <summary>
	/// The manager must be stored before the object activates, because Start may call
	/// StartVisualisation right away.
	/// </summary>
	public void Show(StartUpManager startUpManager)
	{
		_startUpManager = startUpManager;
		gameObject.SetActive(true);
	}

	public void ShowSettingsPanel()
	{
		settingsVM.Show();
	}

	public void ShowWebServicePanel()
	{
		webServiceVM.Show(OnWebServicePanelExit, false);
	}

	public void StartVisualisation(bool isMultiUser)
	{
		_startUpManager.OnStart(isMultiUser);
	}

	private void OnWebServicePanelExit(bool wasApplied)
	{
		// Only applied changes refresh the sign-in state, the multi user button and the content.
		if (wasApplied)
		{
			signInVM.UpdateState(WebClientManager.Instance.IsEnabled);
			multiUserButton.interactable = WebClientManager.Instance.IsSignedIn;
			_startUpManager.UpdateContentFromTVP(true);
		}
	}
	#endregion Methods
	private void SignInStatusChanged(bool isSignedIn)
	{
		multiUserButton.interactable = isSignedIn;
	}

	private void OnDestroy()
	{
		// The callback is assigned rather than added, so this clears whatever handler the sign-in
		// panel holds.
		signInVM.SignInStatusChanged = null;   
	}

	// Start is called before the first frame update
	private void Start()
	{
		multiUserButton.interactable = WebClientManager.Instance.IsSignedIn;

		signInVM.SignInStatusChanged = SignInStatusChanged;

		if (ApplicationManager.Instance.IsInPanoramicKioskMode)
		{
			// Force a reset to single user if in panoramic mode.
			StartVisualisation(false);
		}
	}
}
