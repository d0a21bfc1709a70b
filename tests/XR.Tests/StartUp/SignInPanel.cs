/*
 * Builds the StartUp scene's sign-in panel by hand. Build creates the SignInViewModel and the
 * ActiveDirectoryUIManager, fills their private serialized fields with new objects through
 * SetField, and keeps the ones tests inspect on public fields. Open activates the AD manager
 * before the view model and steps one frame before returning. Enter types into the widgets and
 * clicks the button whose listener Build added. The result comes back in SignedIn through the view
 * model's SignInStatusChanged callback.
 */
using ActiveDirectory;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.General;
using XR.StartUp;

namespace XR.Tests.StartUp
{
    public abstract partial class StartUpTest
    {
        /// <summary>The sign-in panel of the StartUp scene with its Active Directory part and the AD manager it reads.</summary>
        internal sealed class SignInPanel
        {
            public SignInViewModel VM;
            public TMP_InputField Name, Password;
            public Toggle RememberMe;
            public ButtonBehaviour SignIn, SignOut;
            public TextMeshProUGUI Header, ConnectedAs, AdError;
            public ErrorPanelViewModel ErrorPanel;
            public ProgressPanelViewModel Progress;
            public ActiveDirectoryUIManager Ad;
            public GameObject AdSignInElements;
            /// <summary>
            /// SignedIn stays null until the view model reports a result; tests poll it with
            /// RunUntil to know the attempt has ended, then read true or false.
            /// </summary>
            public bool? SignedIn;

            public static SignInPanel Open()
            {
                var p = Build();
                p.Ad.gameObject.SetActive(true);
                p.VM.gameObject.SetActive(true);
                FrameLoop.Step();
                return p;
            }

            /// <summary>The panel as the scene holds it, not yet shown.</summary>
            public static SignInPanel Build()
            {
                // An AADManager is created only when no instance exists, so building the panel
                // more than once adds no second one.
                if (AADManager.Instance == null) Ui<AADManager>();
                var p = new SignInPanel();
                p.Ad = Make<ActiveDirectoryUIManager>();
                SetField(p.Ad, "_providerSelectionPanel", Make<ActiveDirectoryProviderSelectionPanel>());
                SetField(p.Ad, "_adMessagePanel", MessagePanel());
                SetField(p.Ad, "_signInElementsParent", new GameObject("AdSignIn"));
                SetField(p.Ad, "_activeDirectoryErrorText", p.AdError = Ui<TextMeshProUGUI>("AdError"));
                SetField(p.Ad, "_signInElements", p.AdSignInElements = new GameObject("AdSignInElements"));
                SetField(p.Ad, "_signOutElementsParent", new GameObject("AdSignOut"));
                SetField(p.Ad, "_signOutHintText", Ui<TextMeshProUGUI>());
                SetField(p.Ad, "_signOutButtonText", Ui<TextMeshProUGUI>());

                p.VM = Make<SignInViewModel>();
                SetField(p.VM, "_offlineLicensingDialogViewModel", Make<OfflineLicensingDialogViewModel>());
                SetField(p.VM, "_progressPanelVM", p.Progress = ProgressPanel());
                SetField(p.VM, "_errorPanelVM", p.ErrorPanel = ErrorPanel());
                SetField(p.VM, "_userNameField", p.Name = Ui<TMP_InputField>("Name"));
                SetField(p.VM, "_passwordField", p.Password = Ui<TMP_InputField>("Password"));
                SetField(p.VM, "_rememberMe", p.RememberMe = Ui<Toggle>("RememberMe"));
                SetField(p.VM, "_signInButton", p.SignIn = Button("SignIn"));
                SetField(p.VM, "_signOutButton", p.SignOut = Button("SignOut"));
                // _disableAll is handed over inactive; the scene tests check that it is still
                // inactive after start-up.
                var disableAll = new GameObject("DisableAll");
                disableAll.SetActive(false);
                SetField(p.VM, "_disableAll", disableAll);
                SetField(p.VM, "_connectedAsText", p.ConnectedAs = Ui<TextMeshProUGUI>("ConnectedAs"));
                SetField(p.VM, "_headerText", p.Header = Ui<TextMeshProUGUI>("Header"));
                SetField(p.VM, "_signInUI", new GameObject("SignInUI"));
                SetField(p.VM, "_signOutUI", new GameObject("SignOutUI"));
                SetField(p.VM, "_adUIManager", p.Ad);
                // Build wires the click itself, so pressing the sign-in button reaches SignIn only
                // through this listener.
                p.SignIn.GetComponent<Button>().onClick.AddListener(() => p.VM.SignIn());
                // Assignment replaces any earlier callback; it records the last reported result in
                // SignedIn.
                p.VM.SignInStatusChanged = ok => p.SignedIn = ok;
                return p;
            }

            /// <summary>Types the credentials as the keyboard would and presses the sign-in button.</summary>
            public void Enter(string name, string password, bool rememberMe = false)
            {
                // Remember-me is set before the text fields. The text changes decide whether the
                // button is interactable, and when it is not the click is skipped, leaving
                // SignedIn null.
                RememberMe.isOn = rememberMe;
                Name.text = name;
                Password.text = password;
                if (SignIn.interactable) SignIn.GetComponent<Button>().onClick.Invoke();
            }
        }

        /// <summary>
        /// Button creates a Unity Button under the given name, adds a ButtonBehaviour to the same
        /// game object and returns it; Enter reaches the Button again through GetComponent.
        /// </summary>
        protected static ButtonBehaviour Button(string name)
        {
            var button = Ui<Button>(name);
            return button.gameObject.AddComponent<ButtonBehaviour>();
        }
    }
}
