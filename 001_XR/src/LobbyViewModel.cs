/*
 * Fills in the lobby's session hooks by storing the chosen session name, port, avatar and optional
 * model and experience in MultiUserGlobalData, and loads the MultiUser scene behind a camera fade.
 * It also listens to the static keyboard event for the lobby's input fields, offering saved user
 * names as suggestions and handling session name editing. Share links open a saved session with
 * the lobby made invisible.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using Solrelia.BootFiles;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using XR;
using XR.External;
using XR.Keyboard;
using XR.MultiUserClient;
using XRServer;

public class LobbyViewModel : BaseLobbyViewModel
{
    private CanvasGroup _canvasGroup;

    protected override void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
        {
            Debug.LogFormat("Create Session ({0}, {1}, {2})", sessionName, port, avatarData);
        }

        // A session created without a model stores an empty Guid and an empty experience name, the
        // same as a join does.
        MultiUserGlobalData.SetData(sessionName, port, avatarData, Guid.Empty, string.Empty);
    }

    protected override void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelID, string experienceName)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
        {
            Debug.LogFormat("Create Session ({0}, {1}, {2})", sessionName, port, avatarData);
        }

        MultiUserGlobalData.SetData(sessionName, port, avatarData, modelID, experienceName);
    }

    protected override void SetJoinGlobalData(string sessionName, int port, AvatarData avatarData)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
        {
            Debug.LogFormat("Join Session ({0}, {1}, {2})", sessionName, port, avatarData);
        }

        MultiUserGlobalData.SetData(sessionName, port, avatarData, Guid.Empty, string.Empty);
    }

    protected override void SetOpenGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience)
    {
        if (PreferenceManager.Instance.IsVerboseDebug)
        {
            Debug.LogFormat("Open Saved ({0}, {1}, {2}, {3}, {4})", sessionName, port, avatarData, modelId, experience);
        }

        MultiUserGlobalData.SetData(sessionName, port, avatarData, modelId, experience);
    }

    private void KeyboardViewModel_KeyboardInvoked(KeyboardViewModel keyboardVM)
    {
        // Both user name fields get the stored names as suggestions, but only when there is at
        // least one.
        if (keyboardVM.InputField == createUserName || keyboardVM.InputField == joinUserName)
        {
            if (_userNames.Count > 0)
            {
                keyboardVM.SetSuggestions(_userNames);
            }
        }
        else if (keyboardVM.InputField == createSessionName)
        {
            // Restore the original text so we are editing the entire string instead of appending to it.
            SessionNameOnSelect();
            keyboardVM.RefreshInputText();

            // Restore the sanitized input after the keyboard is closed
            keyboardVM.KeyboardClosed += KeyboardVM_KeyboardClosed;
        }
    }

    /// <summary>
    /// Unsubscribes itself so the handler added on invocation runs once per keyboard session and
    /// does not pile up across repeated invocations.
    /// </summary>
    private void KeyboardVM_KeyboardClosed(KeyboardViewModel keyboardVM)
    {
        SessionNameOnEndEdit();
        keyboardVM.KeyboardClosed -= KeyboardVM_KeyboardClosed;
    }

    private IEnumerator MonitorMultiUserSceneLoad()
    {
        CameraFadeManager.Instance.FadeToColorOverTime(Color.black, 0.2f);
        InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.MultiUserConnecting);

        AsyncOperation loadOp = SceneManager.LoadSceneAsync("MultiUser", LoadSceneMode.Single);

        // Waits the same 0.2 seconds as the fade, so the screen is black before progress is
        // polled.
        yield return new WaitForSeconds(0.2f);

        while (!loadOp.isDone)
        {
            yield return null;
        }

        // Progress is set only when the load finishes; no intermediate values are reported.
        progressPanelVM.SetProgress(1f);
    }

    public void OpenSessionFromShareLink(ShareLinkSessionData shareLinkSessionData)
    {
        gameObject.SetActive(true);
        // Alpha 0 keeps the reactivated lobby invisible while the saved session opens.
        GetComponent<CanvasGroup>().alpha = 0;
        OpenSavedSession(shareLinkSessionData.GetSavedSessionDataFromShareLink());
    }

    protected override void LoadMultiUserScene()
    {
        StartCoroutine(MonitorMultiUserSceneLoad());
    }
    
    protected override void Start()
    {
        base.Start();
        KeyboardViewModel.KeyboardInvoked += KeyboardViewModel_KeyboardInvoked;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        // KeyboardInvoked is static, so the handler must be removed here or the event would keep
        // calling into this destroyed object.
        KeyboardViewModel.KeyboardInvoked -= KeyboardViewModel_KeyboardInvoked;
    }
}
