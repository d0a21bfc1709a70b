/*
 * Finds the sign-in providers for the connected server, then signs a user in through MSAL and
 * keeps MSAL's token cache in one file under Unity's persistent data path.
 * StartCheckingForADEndPointsAsync fills _providers and the sorted ProviderNames, and SignIn takes
 * one of those names. SignIn relies on TryLoginAsync, which reuses or rebuilds a single client
 * application and tries a silent token before opening the system browser. The cache file is shared
 * by the two MSAL cache handlers, the failure path in SignIn and SignOut, and FileLock guards the
 * handlers. A server connection change drops the client application and signed-in state but keeps
 * the cache file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using UnityEngine;
using XR.External;
using XR.Utility;

namespace ActiveDirectory {

/// <summary>
/// JsonUtility fills these fields by exact name from a provider's discovery document, so they keep
/// its snake_case keys, and every other key in the document is ignored.
/// </summary>
[Serializable] public class OidcData {
    public string authorization_endpoint;
    public string end_session_endpoint;
};

/// <summary>
/// This class manages the connection both to the TVP supplied AD end points, and the AAD (Azure Active Directory)
/// services.
/// 
/// The AD end point details are retrieved from the TVP server using the TVP 'OidcSignIn' API.
/// The endpoint returns null if not configured, or gives an object with a list of redirector entities, 
/// as our TVP supports multiple (each of which may share or have their own ClientID and Authority,
/// but each providing a unique Name for UI selection).
/// <code>
/// {
///   "OidcConfigs": [
///     {
///       "Name": "Provider",
///       "ClientId": "<client-id>",
///       "Authority": "https://login.microsoftonline.com",
///       "TenantId": "<tenant-id>",
///       "DiscoveryEndpoint": ".well-known/openid-configuration",
///       "DefaultUserRole": "guest"
///     },
///     {
///       "Name": "ADFS",
///       "ClientId": "<client-id>",
///       "Authority": "https://fs.example",
///       "DiscoveryEndpoint": "adfs/.well-known/openid-configuration",
///       "DefaultUserRole": "guest"
///     }
///   ]
/// }
/// </code>
/// The class returns true for IsADSignInAvailable if any of the providers could be reached.
/// 
/// To handle the AD sign-in, this class invokes the Microsoft Authentication Library (MSAL), which requires the provided 
/// Client ID and Authority to connect with an AAD service, and from that to initiate the ADFS login process.
/// It will manage storing the logged in user locally and remembering the account details for the end point.
/// 
/// To log a user out, it uses the SignOutURL obtained from the provider's discovery document
/// such that it can clear its own internal cookies and login information, as well as
/// removing the local storage used by MSAL.
/// </summary>
public class AADManager : MonoBehaviour
{
    #region NetworkTVP specifics
    /// <summary>
    /// Every client application built in TryLoginAsync uses this as its redirect URI, and the
    /// browser sign-in returns to it.
    /// </summary>
    const string OIDC_REDIRECT     = "http://localhost:63834";
    /// <summary>
    /// Makes sure a read of the cache file in BeforeAccessHandler never overlaps a write in
    /// AfterAccessHandler.
    /// </summary>
    readonly object FileLock       = new object();
    /// <summary>
    /// Only Awake sets this, and only on the instance that becomes Instance. SignIn, SignOut and
    /// both cache handlers use it.
    /// </summary>
    string _cacheFilePath;
    /// <summary>
    /// Starts empty, so the first StartCheckingForADEndPointsAsync loads providers unless WebURL is
    /// empty too.
    /// </summary>
    string _webUrl                 = string.Empty;
    /// <summary>
    /// Keyed by provider Name. Only providers that get an authorization URL are added, and a
    /// repeated Name makes Add throw.
    /// </summary>
    readonly Dictionary<string, OidcProvider> _providers = new Dictionary<string, OidcProvider>();
    /// <summary>
    /// Reused across sign-ins while the provider stays the same. SignOut, OnTVPChanged and a failed
    /// sign-in that found a cache file set it to null.
    /// </summary>
    IClientApplicationBase _clientApp;
    IAccount _selectedAccount;
    /// <summary>
    /// Empty means signed out. It is set only after both tokens arrive, and SignOutURL uses it as
    /// the key.
    /// </summary>
    string _signedInProvider       = string.Empty;
    /// <summary>
    /// _hostTVP and _hasAD hold the HasADSupportAsync answer for the last host it probed.
    /// </summary>
    string _hostTVP;
    bool   _hasAD;
    string _error;
    /// <summary>
    /// The provider that _clientApp was built for, so TryLoginAsync can tell when a different
    /// provider needs a new application.
    /// </summary>
    OidcProvider _provider;
    /// <summary>
    /// Each SignIn and each provider load replaces this, so CancelSignIn cancels whichever of them
    /// started last.
    /// </summary>
    CancellationTokenSource _currentCancelToken;
    #endregion

    public static AADManager Instance { get; private set; }
    public bool IsADSignInAvailable => _providers.Count > 0;
    public string Error => _error;
    public bool IsSignedIn => !string.IsNullOrWhiteSpace(_signedInProvider);
    public string[] ProviderNames { get; private set; }
    /// <summary>
    /// GetAvailableProvidersAsync sets endSession only when the discovery document has an
    /// end_session_endpoint.
    /// </summary>
    public string SignOutURL          =>  IsSignedIn ? _providers[_signedInProvider].endSession : string.Empty;
    public string SignedInProviderName => _signedInProvider;

    /// <summary>
    /// Obtains the end points for the TVP AD configuration when the connected web URL has changed.
    /// </summary>
    public async Task StartCheckingForADEndPointsAsync()
    {
        // Providers reload only when the URL differs, so repeated calls for the same server keep
        // the list and any error.
        if (WebClientManager.Instance.WebURL != _webUrl)
        {
            _webUrl = WebClientManager.Instance.WebURL;
            // Clearing first means a failed load leaves no providers or names from the previous
            // server.
            _error = string.Empty;
            _providers.Clear();
            ProviderNames = null;
            await GetAvailableProvidersAsync();
        }
    }
    
    /// <summary>
    /// Queries the end point to determine if AD is supported for TVP.
    /// </summary>
    public async Task<bool> HasADSupportAsync()
    {
        var hostTVP = WebClientManager.Instance.HostName;
        // The probe runs once per host. An empty or unchanged host name returns the cached _hasAD,
        // which is false before any probe.
        if (!string.IsNullOrEmpty(hostTVP) && hostTVP != _hostTVP)
        {
            _hostTVP = hostTVP;
            var ret = await WebClientManager.Instance.TestEndPoint("OidcSignIn", true, true);
            VerboseDebug.Log($"[AAD] TVP Check: {_hostTVP}/OidcSignIn = {ret}", LogType.Log);
            // Any status except 404 counts as support, so a 401 or 500 from OidcSignIn still gives
            // true.
            _hasAD = ret != HttpStatusCode.NotFound;
        }
        return _hasAD;
    }
    public async Task<ADSignInResult> SignIn(string providerName)
    {
        ADSignInResult res = new ADSignInResult();
        // Cleared first so that any failure below leaves IsSignedIn false.
        _signedInProvider = string.Empty;
        // The indexer throws KeyNotFoundException for a name that is not in _providers.
        OidcProvider adConfig = _providers[providerName];

        // A Client ID that is not a GUID is only logged, and the sign-in still goes ahead.
        if (!Guid.TryParse(adConfig.ClientId, out _))
            Debug.Log("[AAD] Note that the Client ID is not a valid GUID [" + adConfig.ClientId + "]");
        
        // A new source for each attempt lets CancelSignIn stop this attempt's silent and browser
        // requests.
        _currentCancelToken = new CancellationTokenSource();
        var authResult = await TryLoginAsync(adConfig, _currentCancelToken.Token);
        if (authResult == null)
        {
            // failed - check to see if we had a cached set of data present, and force delete that
            if (File.Exists(_cacheFilePath))
            {
                // With no file and no client application left, the next attempt builds a new
                // application, finds no cached account and goes to the browser.
                File.Delete(_cacheFilePath);
                if (_clientApp != null)
                {
                    await _clientApp.RemoveAsync(_selectedAccount);
                    _clientApp = null;
                    _selectedAccount = null;
                }
                res.result = SignInResult.FailedWithCache;
                Debug.LogWarning("[AAD] the AD login returned without setting the result - cached data cleared");
            }
            else
            {
                Debug.LogWarning("[AAD] the AD login returned without setting the result");
                res.result = SignInResult.Failed;
            }            
        }
        else
        {
            // A result that lacks either token counts as Failed, and the provider is not recorded
            // as signed in.
            if (string.IsNullOrEmpty(authResult.IdToken) || string.IsNullOrEmpty(authResult.AccessToken))
            {
                Debug.LogWarning("[AAD] the AD login returned without setting the token");
                res.result = SignInResult.Failed;
            }
            else
            { 
                Debug.Log("[AAD] Signed in with ADFS as " + authResult.Account.Username);
                res.result = SignInResult.SignedIn;
                res.userName = authResult.Account.Username;
                res.idToken = authResult.IdToken;
                res.accessToken = authResult.AccessToken;
                _signedInProvider = providerName;
            }
        }
        return res;
    }
    public void CancelSignIn()
    {
        // TryLoginAsync catches the resulting cancellation exceptions and returns null, so the
        // awaiting SignIn reports Failed or FailedWithCache instead of throwing.
        _currentCancelToken.Cancel();
    }
    /// <summary>
    /// Callers cannot await this async void method. When a client application exists,
    /// _signedInProvider is cleared only after RemoveAsync finishes, so IsSignedIn and SignOutURL
    /// keep their values until then.
    /// </summary>
    public async void SignOut()
    {
        Debug.Log("AD Sign Out...");
        if (File.Exists(_cacheFilePath))
        {
            File.Delete(_cacheFilePath);
        }
        if (_clientApp != null)
        {
            await _clientApp.RemoveAsync(_selectedAccount);
            _clientApp = null;
        }
        _signedInProvider = string.Empty;
        _selectedAccount = null;
    }

    private async Task<AuthenticationResult> TryLoginAsync(OidcProvider provider, CancellationToken cancelToken)
    {
        AuthenticationResult result = null;
        var scopes = provider.GetScopes();
        VerboseDebug.Log($"[AAD] Provider: {provider.Name} Id={provider.ClientId}, auth={provider.authorization}, scope={provider.Scope}", LogType.Log);
        
        // attempt to report the OS Account Information:
        try
        {
            // Used only for logging, and wrapped in its own try because the lookup can throw where
            // the platform has no OS account.
            var account = PublicClientApplication.OperatingSystemAccount;
            Debug.Log($"[AAD] OS Account = {account.Username}({account.Environment})");
        }
        catch (Exception aex)
        {
            Debug.Log("[AAD] OS Account not available: " + aex.Message);            
        }         
        
        // reset the client app if the provider is not the same as the client app we were already using
        if (_clientApp != null && provider != _provider)
            _clientApp = null;
        
        try
        {
            if (_clientApp != null)
            {
                VerboseDebug.Log("[AAD] Using previous client application...");
            }
            else
            {
                VerboseDebug.Log("[AAD] Creating new public client application...");
                // Authority validation is on, MSAL messages at Warning and above go to
                // VerboseDebug, PII logging is off and default platform logging is on.
                _clientApp = PublicClientApplicationBuilder
                    .Create(provider.ClientId)
                    .WithAuthority(provider.authorization, true)
                    .WithRedirectUri(OIDC_REDIRECT)
                    .WithLogging((level, message, containsPii) =>
                    {
                        VerboseDebug.Log($"[MSAL]: {level} {message} ", LogType.Log);
                    }, LogLevel.Warning, false, true)
                    .Build();
                
                _provider = provider;
                
                // Only a newly built application gets these handlers, and they tie its token cache
                // to the single file at _cacheFilePath.
                _clientApp.UserTokenCache.SetBeforeAccess(BeforeAccessHandler);
                _clientApp.UserTokenCache.SetAfterAccess(AfterAccessHandler);
                
                VerboseDebug.Log("[AAD] Created new client application", LogType.Log);
            }
            
        }
        catch (Exception ex)
        {
            Debug.LogError($"[AAD] Failed to create public app for Client ID [{provider.ClientId}]: " + ex.Message);
            if (ex.InnerException != null)
                Debug.Log("[AAD] Additional exception info: " + ex.InnerException.Message);
            // A null result is what SignIn treats as a failed login.
            return result;
        }
        
        try
        {
            var accounts = await _clientApp.GetAccountsAsync();
            VerboseDebug.Log($"[AAD] Accounts = {accounts.Count()}", LogType.Log);
            // Runs only when no account is selected yet. It keeps the first cached account and
            // removes every other one, so three cached accounts leave only the first.
            if (accounts.Any() && _selectedAccount == null)
            {
                _selectedAccount = accounts.First();
                foreach (var acct in accounts)
                {
                    VerboseDebug.Log("[AAD] Account: " + acct.Username);
                    if (acct != _selectedAccount)
                    {
                        await _clientApp.RemoveAsync(acct);
                    }
                }
            }
            
            if (_selectedAccount != null)
            {
                VerboseDebug.Log("[AAD] Using Account " + _selectedAccount.Environment);
                try
                {
                    VerboseDebug.Log("[AAD] attempting to obtain token silently using scopes: [" + provider.Scope + "]");
                    // A silent failure, such as a required user prompt or a cancelled token, is
                    // caught below and leaves result null, so the browser path runs next.
                    result = await _clientApp.AcquireTokenSilent(provider.GetScopes(), _selectedAccount)
                        .ExecuteAsync(cancelToken);
                    if (result != null)
                    {
                        Debug.Log("[AAD] signed in!");
                    }
                    else
                    {
                        Debug.Log("[AAD] failed to acquire silent token");
                    }
                }
                catch (Exception e)
                {
                    Debug.Log("[AAD] failed to acquire silent token: " + e.Message);
                    result = null;
                }
            }
            
            if (result == null)
            {
                VerboseDebug.Log("[AAD] not signed in - requesting via browser using scopes: [" + string.Join(",", scopes) + "]...");
                try
                {
                    // MSAL fills {0} and {1} in HtmlMessageError with the error and its
                    // description on the browser page.
                    var options = new SystemWebViewOptions()
                    {
                        HtmlMessageError = "<p> An error occurred: {0}. Details {1} </p>",
                        HtmlMessageSuccess = "<p> Success! You may now close this browser. </p>"
                    };
                    // On Standalone / Win10 / MacOS, we must use the system-webview
                    result = await (_clientApp as IPublicClientApplication).AcquireTokenInteractive(scopes)
                        .WithUseEmbeddedWebView(false)
                        .WithSystemWebViewOptions(options)
                        .ExecuteAsync(cancelToken)
                        .ConfigureAwait(false);
                    
                    // After ConfigureAwait(false) the rest of this method may run off Unity's main
                    // thread, so this code should touch no Unity objects.
                    if (result != null)
                    {
                        // Remembered so that the next attempt with the same client application
                        // tries this account silently first.
                        _selectedAccount = result.Account;
                        Debug.Log("[AAD] signed in!");
                    }
                    else
                    {
                        Debug.Log("[AAD] failed to acquire token");                        
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError("[AAD] Sign in request failed: " + e.Message);
                }
            }
        }
        catch (Exception ex)
        {
            Debug.LogError("[AAD] Failed to sign in to AD: " + ex.Message);
            if (ex.InnerException != null)
                Debug.Log("[AAD] Additional exception info: " + ex.InnerException.Message);
        }
        // Null whenever building the application, the silent request and the interactive request
        // all failed or were cancelled.
        return result;
    }
    
    private async Task GetAvailableProvidersAsync()
    {
        // This shares _currentCancelToken with SignIn, so a CancelSignIn during this load also
        // cancels the provider requests.
        _currentCancelToken = new CancellationTokenSource();
        var (adEnabled,error) = await WebClientManager.Instance.GetOIDCProvidersAsync(_currentCancelToken.Token);
        // The error carries the server's message, or "no providers" when that message is empty.
        if (adEnabled == null || adEnabled.Length == 0)
        {
            _error = "Active Directory has not been configured for the connected server\n(" +
                     (string.IsNullOrEmpty(error) ? "no providers" : error) + ")";
        }
        else
        {
            foreach (var provider in adEnabled)
            {
                VerboseDebug.Log($"[AAD] Checking Provider[{provider.Name}]: {provider.DiscoveryEndpoint}");
                var (dataJson,_) = await WebClientManager.Instance.GetTextAsync(provider.DiscoveryEndpoint, _currentCancelToken.Token);
                if (!string.IsNullOrEmpty(dataJson))
                {
                    OidcData oidcData;
                    try
                    {
                        // If parsing fails, the discovery URL itself becomes the authorization
                        // URL.
                        oidcData = JsonUtility.FromJson<OidcData>(dataJson);
                    }
                    catch
                    {
                        Debug.LogError("Failed to obtain JSON for AAD provider - using discovery URL as end point...");
                        oidcData = new OidcData { authorization_endpoint = provider.DiscoveryEndpoint };
                    }
                    
                    // A provider with no authorization endpoint is skipped and never reaches
                    // _providers.
                    if (string.IsNullOrEmpty(oidcData.authorization_endpoint))
                    {
                        Debug.LogWarning($"[AAD] Could not get authorisation for provider " + provider.DiscoveryEndpoint);
                        continue;
                    }
                    provider.authorization = oidcData.authorization_endpoint;
                    if (string.IsNullOrEmpty(oidcData.end_session_endpoint))
                    {
                        Debug.LogWarning($"[AAD] Could not get end session for provider " + provider.DiscoveryEndpoint);
                    }
                    else
                    {
                        provider.endSession = oidcData.end_session_endpoint;
                    }

                    // Test To see if auth point responds...
                    Debug.Log("Testing if authorization URL can be reached...");
                    // The status only feeds the log line. The provider is added whatever the
                    // status is, and 405 is logged as Accepted.
                    var code = await WebClientManager.Instance.TestEndPoint(provider.authorization, false, false);
                    //405 is expected if the end point responds but requires a HEAD or specific object type sent in
                    if (code == HttpStatusCode.MethodNotAllowed)
                        code = HttpStatusCode.Accepted;
                    Debug.Log($"[AAD] Provider[{provider.Name}] URL Check = {code}");
                    _providers.Add(provider.Name, provider);
                }
                else
                {
                    Debug.LogError("Failed to obtain JSON for AAD provider - using discovery URL as end point...");
                    // An empty discovery response still adds the provider, with the discovery URL
                    // as its authorization URL and endSession left unset here.
                    provider.authorization = provider.DiscoveryEndpoint;
                    var code2 = await WebClientManager.Instance.TestEndPoint(provider.authorization, false, true);
                    Debug.Log($"[AAD] Provider[{provider.Name}] URL Check = {code2}");
                    _providers.Add(provider.Name, provider);
                }
            }
        }

        // When an earlier error is set, the else branch still runs and ProviderNames becomes an
        // empty array. Sorting fixes the order the selection panel shows, so Provider and ADFS
        // become ADFS, Provider.
        if (string.IsNullOrEmpty(_error) && _providers.Count == 0)
        {
            _error = "Active Directory is not available as no services can be reached";
        }
        else
        {
            ProviderNames = _providers.Keys.ToArray();
            Array.Sort(ProviderNames);
            Debug.Log($"[AAD] Providers Found = {ProviderNames.Length}");
        }
    }
    
    #region Utility Methods
    /// <summary>
    /// The cache file, _webUrl and _hostTVP survive this, so providers reload only when WebURL
    /// differs and support is probed again only for a new host.
    /// </summary>
    private void OnTVPChanged()
    {
        _clientApp = null;
        _signedInProvider = string.Empty;
        _selectedAccount = null;
    }
    #endregion
    
    #region MSAL Token Cache
    /// <summary>
    /// Loads the token cache from the cache file
    /// </summary>
    private void BeforeAccessHandler(TokenCacheNotificationArgs args)
    {
        lock (FileLock)
        {
            try
            {
                byte[] data = null;
                if (File.Exists(_cacheFilePath))
                {
                    data = File.ReadAllBytes(_cacheFilePath);
                    // shouldClearExistingCache false merges the file into the in-memory cache. A
                    // missing file or a failed read leaves the in-memory cache as it is.
                    args.TokenCache.DeserializeMsalV3(data, shouldClearExistingCache: false);
                    Debug.Log("[AAD] user token read from cache");
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning("[AAD] failed to read token from cache: " + ex.Message);
            }
        }
    }
 
    private void AfterAccessHandler(TokenCacheNotificationArgs args)
    {
        // Writes only when MSAL reports a change, and then rewrites the whole file with the
        // serialized cache.
        if (args.HasStateChanged)
        {
            lock (FileLock)
            {
                try
                {
                    File.WriteAllBytes(_cacheFilePath, args.TokenCache.SerializeMsalV3());
                    Debug.Log("[AAD] user token stored in cache");
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[AAD] failed to store token in cache: " + ex.Message);
                }
            }
        }
    }
    #endregion

    #region Mono
    private void Awake()
    {
        // Only the first instance registers and subscribes. Later ones destroy just this
        // component, not their GameObject.
        if (!Instance)
        {
            Instance = this;
            _cacheFilePath = Path.Combine(Application.persistentDataPath, "MsalCache.bin3");
            ApplicationManager.Instance.TVPConnectionChanged += OnTVPChanged;
        }
        else
        {
            Destroy(this);
        }
    }
    
    private void OnDestroy()
    {
        // Unsubscribes only on the registered instance, matching the single subscription made in
        // Awake.
        if (Instance == this)
        {
            Instance = null;
            ApplicationManager.Instance.TVPConnectionChanged -= OnTVPChanged;
        }
    }
    #endregion
}
}
