/*
 * Drives the multi-user lobby screen. Refresh fetches the running sessions, the saved sessions and
 * the user profiles from WebClientManager one after another and rebuilds a button list for each.
 * The create, open and join commands check the user name, ask the web service for a session port
 * where one is needed, and build the avatar data. They then pass the settings to the subclass
 * through the abstract Set…GlobalData methods and have it load the scene. A shared _isStarting
 * flag turns away new starts while a request for one is pending. A token cancelled on destroy lets
 * Refresh drop late replies, and accepted user names are kept in PlayerPrefs, newest first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TMPro;
using Unity.Collections;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.General;
using XR.Utility;
using XRServer;

namespace XR.MultiUserClient
{
    /// <summary>
    /// The multi-user lobby: lists the running sessions (to join) and the saved ones (to open
    /// again), and the users who may be invited; creates a session through the web service, which
    /// answers with the port of the session server; then stores the session settings and the
    /// user's avatar for the MultiUser scene and has it loaded. The names the user has entered
    /// before are kept and offered again.
    /// </summary>
    public abstract class BaseLobbyViewModel : MonoBehaviour
    {
        /// <summary>
        /// PlayerPrefs key of the remembered names, stored joined by newlines; at most
        /// MAX_USER_NAMES are kept, so an eleventh distinct name pushes out the oldest.
        /// </summary>
        private const string USER_NAMES_KEY = "MultiUserUserNames";
        private const int MAX_USER_NAMES = 10;

        [Header("Create")]
        [SerializeField] protected TMP_InputField createUserName;
        [SerializeField] protected TMP_InputField createSessionName;
        /// <summary>
        /// When on, or when not assigned, the session is created for everyone, and turning it on
        /// hides the users list; the ids picked one by one are still sent either way.
        /// </summary>
        [SerializeField] private Toggle _inviteAllToggle;
        [SerializeField] private UserButtonViewModel _userButtonPrefab;
        [SerializeField] private Transform _usersContainer;

        [Header("Join")]
        [SerializeField] protected TMP_InputField joinUserName;
        [SerializeField] private SessionButtonViewModel _sessionButtonPrefab;
        [SerializeField] private Transform _runningSessionsContainer;

        [Header("Open Saved")]
        [SerializeField] private Transform _savedSessionsContainer;

        [Header("Panels")]
        [SerializeField] protected ProgressPanelViewModel progressPanelVM;
        [SerializeField] private ErrorPanelViewModel _errorPanelVM;

        /// <summary>
        /// The user names entered before, the latest first.
        /// </summary>
        protected List<string> _userNames = new List<string>();

        private readonly List<BaseSessionButtonViewModel> _sessionButtons = new List<BaseSessionButtonViewModel>();
        private readonly List<UserButtonViewModel> _userButtons = new List<UserButtonViewModel>();
        /// <summary>
        /// Ids picked on the user buttons. They are kept across Refresh so rebuilt buttons show the
        /// earlier choice, and the set means a repeated toggle adds no duplicate.
        /// </summary>
        private readonly HashSet<Guid> _invitedUsers = new HashSet<Guid>();
        /// <summary>
        /// Cancelled in OnDestroy and never replaced, so from then on every Refresh stops after its
        /// first await, and any later session request is handed the cancelled token.
        /// </summary>
        private CancellationTokenSource _cancellation = new CancellationTokenSource();
        /// <summary>
        /// Fetched by the first GetAvatarDataAsync and reused; a fetch that leaves it null is tried
        /// again on the next call.
        /// </summary>
        private AvatarInfo _avatarInfo;
        /// <summary>
        /// Set while a start request or a join's avatar fetch is awaited; StartSessionAsync and
        /// JoinSession return early while it is true.
        /// </summary>
        private bool _isStarting;

        /// <summary>
        /// The session name as the user typed it; the field shows it sanitized once editing ends.
        /// </summary>
        private string _sessionNameInput = string.Empty;

        #region Session settings

        /// <summary>
        /// These receive the settings for the scene about to load. For create and open the port is
        /// the one the web service returned; for join it is the listed session's own port.
        /// </summary>
        protected abstract void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData);
        protected abstract void SetCreateGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelID, string experienceName);
        protected abstract void SetJoinGlobalData(string sessionName, int port, AvatarData avatarData);
        /// <summary>
        /// modelId is Guid.Empty when the saved id is missing or does not parse, and experience is
        /// empty rather than null.
        /// </summary>
        protected abstract void SetOpenGlobalData(string sessionName, int port, AvatarData avatarData, Guid modelId, string experience);
        protected abstract void LoadMultiUserScene();

        #endregion

        #region Commands

        /// <summary>
        /// Creates a new session with the entered name and invitees.
        /// </summary>
        public void CreateSession()
        {
            // Guid.Empty makes the other overload call the SetCreateGlobalData variant that takes
            // no model.
            CreateSession(Guid.Empty, string.Empty);
        }

        /// <summary>
        /// Creates a new session that opens on the given model and experience.
        /// </summary>
        public async void CreateSession(Guid modelId, string experienceName)
        {
            // The end-edit sanitising runs first, so the text read next is the cleaned name even
            // if the button was pressed while the field still had focus.
            SessionNameOnEndEdit();
            string sessionName = createSessionName != null ? createSessionName.text : string.Empty;
            string userName = GetUserName(createUserName);

            var port = await StartSessionAsync(userName, sessionName, "Create Session");
            // A negative port means StartSessionAsync turned the input down or the request failed,
            // and it has already shown the error.
            if (port < 0) return;

            var avatarData = await GetAvatarDataAsync(userName);
            if (modelId == Guid.Empty)
            {
                SetCreateGlobalData(sessionName, port, avatarData);
            }
            else
            {
                SetCreateGlobalData(sessionName, port, avatarData, modelId, experienceName);
            }
            EnterSession();
        }

        /// <summary>
        /// Joins a running session.
        /// </summary>
        public async void JoinSession(SessionData session)
        {
            if (_isStarting || session == null) return;

            string userName = GetUserName(joinUserName);
            // Joining needs no port from the web service, so the user name is checked here rather
            // than in StartSessionAsync.
            if (!CheckUserName(userName, "Join Session")) return;

            // The flag covers only the avatar fetch, turning away a second join or a create
            // started in the meantime.
            _isStarting = true;
            var avatarData = await GetAvatarDataAsync(userName);
            _isStarting = false;
            SetJoinGlobalData(session.name, session.port, avatarData);
            EnterSession();
        }

        /// <summary>
        /// Starts a saved session again, on the model and experience it was saved with.
        /// </summary>
        public async void OpenSavedSession(SessionData savedSession)
        {
            if (savedSession == null) return;

            string userName = GetUserName(createUserName);
            // A saved session is started through the same request as a new one, using its stored
            // name and the user name from the create field.
            var port = await StartSessionAsync(userName, savedSession.name, "Open Session");
            if (port < 0) return;

            // An id that is missing or does not parse opens the session with Guid.Empty instead of
            // failing.
            Guid modelId = Guid.TryParse(savedSession.savedModelId, out var savedModelId) ? savedModelId : Guid.Empty;
            var avatarData = await GetAvatarDataAsync(userName);
            SetOpenGlobalData(savedSession.name, port, avatarData, modelId, savedSession.savedExperienceName ?? string.Empty);
            EnterSession();
        }

        /// <summary>
        /// Lists the running and saved sessions and the users who may be invited again.
        /// </summary>
        public async void Refresh()
        {
            // The token is read once, so all three checks use the same source; once OnDestroy
            // cancels it, a reply arriving later is dropped before it touches destroyed
            // containers.
            var token = _cancellation.Token;

            // Each list is shown with whatever array came back, even when its request reported an
            // error. A null array just empties that container, and the errors are logged together
            // at the end.
            var (running, runningError) = await WebClientManager.Instance.GetRunningSessionsAsync();
            if (token.IsCancellationRequested) return;
            ShowSessions(running, _runningSessionsContainer, JoinSession);

            var (saved, savedError) = await WebClientManager.Instance.GetSavedSessionsAsync(true, token);
            if (token.IsCancellationRequested) return;
            ShowSessions(saved, _savedSessionsContainer, OpenSavedSession);

            var (profiles, profilesError) = await WebClientManager.Instance.GetUserProfilesAsync();
            if (token.IsCancellationRequested) return;
            ShowUsers(profiles);

            foreach (var error in new[] { runningError, savedError, profilesError })
            {
                if (!string.IsNullOrEmpty(error))
                {
                    VerboseDebug.Log($"[Lobby] {error}", LogType.Warning);
                }
            }
        }

        /// <summary>
        /// Editing the session name starts again from the text as it was typed.
        /// </summary>
        public void SessionNameOnSelect()
        {
            if (createSessionName == null) return;
            // On focus the raw text comes back, so the user goes on from what they typed; for
            // example, "My  room!" reappears instead of "My room".
            createSessionName.SetTextWithoutNotify(_sessionNameInput);
        }

        /// <summary>
        /// Once editing ends the field shows the session name sanitized, as it will be used.
        /// </summary>
        public void SessionNameOnEndEdit()
        {
            if (createSessionName == null) return;
            string shown = createSessionName.text ?? string.Empty;
            // The field counts as new typing only if it differs from the sanitised form of the
            // stored input. For example, with "A  b!" stored and the field showing "A b" (as when
            // CreateSession calls this without a select), "A  b!" is kept, while a field reading
            // "A c" replaces it.
            if (shown != SanitiseSessionName(_sessionNameInput))
            {
                _sessionNameInput = shown;
            }
            // The cleaned text is written without raising the field's value-changed event, and the
            // raw input stays in _sessionNameInput.
            createSessionName.SetTextWithoutNotify(SanitiseSessionName(_sessionNameInput));
        }

        #endregion

        #region Unity

        protected virtual void Start()
        {
            LoadUserNames();
            // The newest remembered name is preferred over the web user name, and only empty
            // fields are filled, so text already set in the scene is kept.
            string lastName = _userNames.Count > 0 ? _userNames[0] : WebClientManager.Instance.UserName;
            if (createUserName != null && string.IsNullOrEmpty(createUserName.text)) createUserName.text = lastName;
            if (joinUserName != null && string.IsNullOrEmpty(joinUserName.text)) joinUserName.text = lastName;

            if (createSessionName != null)
            {
                // Any preset text becomes the raw input before the select and end-edit listeners
                // are attached.
                _sessionNameInput = createSessionName.text ?? string.Empty;
                createSessionName.onSelect.AddListener(OnSessionNameSelected);
                createSessionName.onEndEdit.AddListener(OnSessionNameEndEdit);
            }
            if (_inviteAllToggle != null)
            {
                _inviteAllToggle.onValueChanged.AddListener(OnInviteAllChanged);
            }

            // Refresh is async void and returns at its first await, so Start finishes before any
            // list arrives.
            Refresh();
        }

        protected virtual void OnDestroy()
        {
            // Cancelling first makes pending Refresh continuations drop out; removing the
            // listeners stops the fields calling into this destroyed behaviour.
            _cancellation.Cancel();
            if (createSessionName != null)
            {
                createSessionName.onSelect.RemoveListener(OnSessionNameSelected);
                createSessionName.onEndEdit.RemoveListener(OnSessionNameEndEdit);
            }
            if (_inviteAllToggle != null)
            {
                _inviteAllToggle.onValueChanged.RemoveListener(OnInviteAllChanged);
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// These adapt the handlers to the UnityEvent&lt;string&gt; signature; the text argument is
        /// ignored because the handlers read the field themselves.
        /// </summary>
        private void OnSessionNameSelected(string _) => SessionNameOnSelect();

        private void OnSessionNameEndEdit(string _) => SessionNameOnEndEdit();

        private void OnInviteAllChanged(bool inviteAll)
        {
            if (_usersContainer != null)
            {
                _usersContainer.gameObject.SetActive(!inviteAll);
            }
        }

        /// <summary>
        /// Asks the web service to start the session; its port, or -1 after showing the error.
        /// </summary>
        private async Task<int> StartSessionAsync(string userName, string sessionName, string errorTitle)
        {
            // The checks run in this order, each returning -1. The user name is checked, and so
            // remembered, before the session name, so an empty session name still stores the user
            // name.
            if (_isStarting) return -1;
            if (!CheckUserName(userName, errorTitle)) return -1;
            if (string.IsNullOrWhiteSpace(sessionName))
            {
                ShowError(errorTitle, "Please enter a name for the session.");
                return -1;
            }

            _isStarting = true;
            if (progressPanelVM != null) progressPanelVM.ShowProgress("Starting session...");

            bool inviteAll = _inviteAllToggle == null || _inviteAllToggle.isOn;
            var invitees = new List<string>();
            foreach (var id in _invitedUsers)
            {
                invitees.Add(id.ToString());
            }

            int port;
            string error;
            // An exception is turned into the same port -1 and message as a reported failure, so
            // _isStarting is reset on both paths below.
            try
            {
                (port, error) = await WebClientManager.Instance.CreateSessionAsync(userName, sessionName, inviteAll, invitees.ToArray(), _cancellation.Token);
            }
            catch (Exception e)
            {
                port = -1;
                error = e.Message;
            }
            _isStarting = false;

            // A non-empty error fails the start even when the port is valid. A negative port fails
            // it even with no message, and then a generic text is shown.
            if (port < 0 || !string.IsNullOrEmpty(error))
            {
                // The progress panel is set to its end value before the error is shown over it.
                if (progressPanelVM != null) progressPanelVM.SetProgress(1f);
                ShowError(errorTitle, string.IsNullOrEmpty(error) ? "The session could not be started." : error);
                return -1;
            }
            return port;
        }

        private void EnterSession()
        {
            if (progressPanelVM != null) progressPanelVM.ShowProgress("Connecting to session...");
            LoadMultiUserScene();
        }

        private string GetUserName(TMP_InputField field)
        {
            string name = field != null ? field.text : string.Empty;
            // An empty or whitespace field falls back to the newest remembered name, then to the
            // web user name; a null fallback becomes empty, which CheckUserName then rejects.
            if (string.IsNullOrWhiteSpace(name))
            {
                name = _userNames.Count > 0 ? _userNames[0] : WebClientManager.Instance.UserName;
            }
            // The result is trimmed, so surrounding spaces never reach the stored names or the
            // avatar.
            return name?.Trim() ?? string.Empty;
        }

        /// <summary>
        /// A user name must be given and fit the avatar's name buffer; an accepted name is kept.
        /// </summary>
        private bool CheckUserName(string userName, string errorTitle)
        {
            if (string.IsNullOrWhiteSpace(userName))
            {
                ShowError(errorTitle, "Please enter your name.");
                return false;
            }
            // The limit is counted in UTF-8 bytes against FixedString128Bytes's capacity, not in
            // characters, so names in multi-byte scripts reach it with fewer characters.
            if (Encoding.UTF8.GetByteCount(userName) > FixedString128Bytes.UTF8MaxLengthInBytes)
            {
                ShowError(errorTitle, "The name is too long.");
                return false;
            }

            // The name is remembered only after both checks pass, which also moves it to the front
            // of the list.
            RememberUserName(userName);
            return true;
        }

        /// <summary>
        /// The avatar the user chose on the web service, shown on the device used now.
        /// </summary>
        private async Task<AvatarData> GetAvatarDataAsync(string userName)
        {
            if (_avatarInfo == null)
            {
                var (avatarInfo, error) = await WebClientManager.Instance.GetAvatarInfoAsync();
                _avatarInfo = avatarInfo;
                if (!string.IsNullOrEmpty(error))
                {
                    VerboseDebug.Log($"[Lobby] No avatar settings: {error}", LogType.Warning);
                }
            }

            var avatarData = new AvatarData
            {
                userName = userName,
                devicePlatform = BaseDeviceManager.Instance != null ? BaseDeviceManager.Instance.CurrentDevicePlatform : DevicePlatform.None,
            };

            // The web settings are used only when an Avatar value is present; otherwise the
            // fallback below applies even if other fields came back.
            if (_avatarInfo != null && !string.IsNullOrEmpty(_avatarInfo.Avatar))
            {
                avatarData.colour = _avatarInfo.AvatarColour;
                avatarData.isMale = _avatarInfo.Gender == AvatarGender.Male;
                avatarData.body = _avatarInfo.Body;
                avatarData.eyewear = _avatarInfo.EyeWear;
                avatarData.headwear = _avatarInfo.HeadWear;
            }
            else
            {
                // Without settings from the web service the avatar shows a head and body.
                avatarData.colour = Color.white;
                avatarData.body = AvatarBody.Head | AvatarBody.Torso;
            }
            return avatarData;
        }

        private void ShowSessions(SessionData[] sessions, Transform container, Action<SessionData> onSelected)
        {
            if (container == null || _sessionButtonPrefab == null) return;

            // The loop runs over a copy because buttons are removed from the list inside it. Only
            // buttons under this container are removed, so the running and saved lists rebuild
            // independently while sharing _sessionButtons.
            foreach (var button in _sessionButtons.ToArray())
            {
                if (button != null && button.transform.parent == container)
                {
                    _sessionButtons.Remove(button);
                    Destroy(button.gameObject);
                }
            }

            if (sessions == null) return;

            foreach (var session in sessions)
            {
                var button = Instantiate(_sessionButtonPrefab, container, false);
                // The callback passed in by the caller (JoinSession or OpenSavedSession) is what
                // the button calls with its session.
                button.OnSelected = onSelected;
                button.Show(session);
                _sessionButtons.Add(button);
            }
        }

        private void ShowUsers(UserProfile[] profiles)
        {
            if (_usersContainer == null || _userButtonPrefab == null) return;

            // All user buttons are replaced each time; the invite choices live on in _invitedUsers
            // and are restored through Show.
            foreach (var button in _userButtons)
            {
                if (button != null) Destroy(button.gameObject);
            }
            _userButtons.Clear();

            if (profiles == null) return;

            string self = WebClientManager.Instance.SignedInUserName;
            foreach (var profile in profiles)
            {
                // Profiles whose email matches SignedInUserName, compared ignoring case, get no
                // button, so the user's own profile is left out of the list.
                if (profile == null || string.Equals(profile.Email, self, StringComparison.OrdinalIgnoreCase)) continue;

                var button = Instantiate(_userButtonPrefab, _usersContainer, false);
                button.Toggled = OnUserInviteToggled;
                button.Show(profile, _invitedUsers.Contains(profile.Id));
                _userButtons.Add(button);
            }
        }

        private void OnUserInviteToggled(UserProfile profile, bool isInvited)
        {
            if (profile == null) return;
            if (isInvited) _invitedUsers.Add(profile.Id);
            else _invitedUsers.Remove(profile.Id);
        }

        private void LoadUserNames()
        {
            _userNames.Clear();
            string stored = PlayerPrefs.GetString(USER_NAMES_KEY, string.Empty);
            // Entries are split on the newline separator RememberUserName writes; blank and
            // repeated entries are dropped, keeping the first and therefore newest copy of each.
            foreach (var name in stored.Split('\n'))
            {
                if (!string.IsNullOrWhiteSpace(name) && !_userNames.Contains(name))
                {
                    _userNames.Add(name);
                }
            }
        }

        private void RememberUserName(string userName)
        {
            // Removing and then inserting moves an existing name to the front instead of
            // duplicating it; for example, [B, A, C] with A remembered becomes [A, B, C]. The
            // match is exact, so "ann" and "Ann" are separate entries.
            _userNames.Remove(userName);
            _userNames.Insert(0, userName);
            if (_userNames.Count > MAX_USER_NAMES)
            {
                _userNames.RemoveRange(MAX_USER_NAMES, _userNames.Count - MAX_USER_NAMES);
            }
            PlayerPrefs.SetString(USER_NAMES_KEY, string.Join("\n", _userNames));
        }

        private void ShowError(string title, string message)
        {
            if (_errorPanelVM != null)
            {
                _errorPanelVM.ShowError(title, message);
            }
            else
            {
                // Without an error panel the message only goes to the log, and the user sees
                // nothing.
                Debug.LogWarning($"[Lobby] {title}: {message}");
            }
        }

        /// <summary>
        /// Letters, digits, spaces and - _ . ( ) are kept, runs of spaces become one, and the ends
        /// are trimmed.
        /// </summary>
        private static string SanitiseSessionName(string sessionName)
        {
            if (string.IsNullOrEmpty(sessionName)) return string.Empty;

            var builder = new StringBuilder(sessionName.Length);
            foreach (char c in sessionName)
            {
                // Any other character is dropped, except whitespace, which becomes a single space
                // and only after a kept character. For example, "  My   room!! (2)" gives "My room
                // (2)".
                bool keep = char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '(' || c == ')';
                if (keep)
                {
                    builder.Append(c);
                }
                else if (char.IsWhiteSpace(c) && builder.Length > 0 && builder[builder.Length - 1] != ' ')
                {
                    builder.Append(' ');
                }
            }
            // Trim removes a trailing space left when the name ends in whitespace or dropped
            // characters, e.g. "room !" becomes "room ". A leading space never gets in.
            return builder.ToString().Trim();
        }

        #endregion
    }
}
