/*
 * Drives the sign-in area's controls for directory sign-in from the server connection and sign-in
 * state reported by AADManager. SignInViewModel is linked through Initialise and receives the
 * chosen provider index and sign-out requests. The provider selection panel appears only when
 * there is more than one provider to choose from.
 */
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using XR.External;
using XR.General;
using XR.StartUp;

namespace ActiveDirectory {
public class ActiveDirectoryUIManager : MonoBehaviour {

    [SerializeField]    private ActiveDirectoryProviderSelectionPanel _providerSelectionPanel;
    [SerializeField]    private MessagePanelViewModel            _adMessagePanel;
    [Header("Sign In")] [SerializeField] GameObject              _signInElementsParent;
    [SerializeField]    private TextMeshProUGUI                  _activeDirectoryErrorText;
    [SerializeField]    private GameObject                       _signInElements;
    [Header("Sign Out")][SerializeField] GameObject              _signOutElementsParent;
    [SerializeField]    private TextMeshProUGUI                  _signOutHintText;
    [SerializeField]    private TextMeshProUGUI                  _signOutButtonText;

    private SignInViewModel _linkedSignInUI;
    
    public ActiveDirectoryProviderSelectionPanel ProviderSelectionPanel => _providerSelectionPanel;
    public MessagePanelViewModel MessagePanel => _adMessagePanel;

    public void Initialise(SignInViewModel signInUI)
    {
        _linkedSignInUI = signInUI;
    }

    public void SetErrorText(string text)
    {
        _activeDirectoryErrorText.text = text;
    }
    
    public void SetSignInElementsActive(bool active)
    {
        _signInElements.SetActive(active);
    }
    
    /// <summary>
    /// The error label stays hidden during the awaited support check. When sign-in is available,
    /// the label is emptied and the sign-in elements show only if OidcSignIn answered with anything
    /// other than 404.
    /// </summary>
    public async Task SetADSignInAvailableAsync(bool adSignInAvailable)
    {
        _activeDirectoryErrorText.gameObject.SetActive(false);
        if (adSignInAvailable)
        {
            _activeDirectoryErrorText.text = string.Empty;
            _signInElements.SetActive(await AADManager.Instance.HasADSupportAsync());
        }
        else
        {
            _activeDirectoryErrorText.text = AADManager.Instance.Error;
        }
        _activeDirectoryErrorText.gameObject.SetActive(true);
        gameObject.SetActive(adSignInAvailable);
    }
    
    public void SetSignedInState(bool tvpSignedIn)
    {
        // For example, tvpSignedIn true with no AD session hides the sign-in elements, the
        // sign-out elements and the panel. The single | below evaluates both sides but gives the
        // same result as ||.
        bool signedInWithAD = tvpSignedIn && AADManager.Instance.IsSignedIn;

        _signInElementsParent.SetActive(!tvpSignedIn);
        _signOutElementsParent.SetActive(signedInWithAD);
        
        // only show this area if we are connected to a server, Active Directory is available, and we are not already signed in using TVP accounts
        gameObject.SetActive(WebClientManager.Instance.IsEnabled && ((!tvpSignedIn && AADManager.Instance.IsADSignInAvailable)  | signedInWithAD));

        // Labels change only when signed in with AD; otherwise they keep their last text.
        if (signedInWithAD)
        {
            _signOutHintText.text = "Signed in with " + AADManager.Instance.SignedInProviderName;
            _signOutButtonText.text = "Sign Out of " + AADManager.Instance.SignedInProviderName;
        }
    }
    
    public void OnActiveDirectorySignInButtonPressed()
    {
        if (PreferenceManager.Instance.IsVerboseDebug) 
            Debug.Log($"[SignIn] Sign in using an Active Directory account ({AADManager.Instance.ProviderNames.Length} available)...");
        // The selection panel passes the index of the picked name from ProviderNames. Any count of
        // one or fewer goes straight to index 0.
        if (AADManager.Instance.ProviderNames.Length > 1)
        {
            _providerSelectionPanel.DisplaySelection(AADManager.Instance.ProviderNames, _linkedSignInUI.SignInWithProvider);
        }
        else
        {
            _linkedSignInUI.SignInWithProvider(0);
        }
    }
    
    public void OnActiveDirectorySignOutButtonPressed()
    {
        // SignOutURL is read after this call, so it is non-empty only if AADManager still reports
        // a signed-in provider at that point.
        _linkedSignInUI.SignOut(true);
        // call the logout URL for MSAL
        var url = AADManager.Instance.SignOutURL;
        // may be empty if AD sign in yielded authorisations, but was cancelled before a login request was processed by our back end
        if (!string.IsNullOrEmpty(url))
            Application.OpenURL(url);
    }
}
}
