/*
 * Wraps the XR client's web service behind one replaceable singleton. CreateAsync (or Create)
 * builds an instance for a base URL, and when the URL changes it first checks in the old
 * instance's feature licenses and signs it out; the rest of the app reaches the instance through
 * Instance. Public calls build a relative path, a form body or a multipart body and send it
 * through a shared HttpClient whose handler keeps the sign-in cookies. Most calls hand back a
 * result paired with an error string that is empty on success, and ErrorHandler turns exceptions
 * caught around the requests into that text. Typed reads go through GetXMLAsync, text through
 * GetTextAsync, files through DownloadToFileAsync and form posts through PostTextAsync.
 * CheckValidTVPAsync sets the enabled flag that many calls test first, and the first X-Cache-ID
 * header read becomes ServerID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Solrelia.Checklists;
using UnityEngine;
using UnityEngine.Networking;
using XR.General;
using XR.MetaData;
using XR.MultiUserClient;
using XR.Utility;

namespace XR.External
{
    /// <summary>
    /// Only the private constructor creates instances, and only Create and CreateAsync call it, so
    /// Instance stays null until one of them has run.
    /// </summary>
    public class WebClientManager
    {
		public const string DEFAULT_TVP_URL = "https://tvp.example";

		/// <summary>
		/// PostTextAsync and SignInOIDCAsync label their bodies with this type, so those bodies
		/// must be key=value pairs joined by '&amp;', with each value escaped.
		/// </summary>
		private const string CONTENT_TYPE_URLENCODED = "application/x-www-form-urlencoded";

        /// <summary>
        /// Response header whose first value TryReadCacheIDFromResponse parses as a GUID to become
        /// ServerID.
        /// </summary>
        private const string RESPONSE_STRING_CACHE_ID = "X-Cache-ID";

        /// <summary>
        /// 256 KiB. DownloadToFileAsync copies a body smaller than this in one CopyToAsync, as it
        /// does any body when no progress is wanted. DownloadWorldAnchorAsync reads a body of up to
        /// this size in a single read.
        /// </summary>
        private const long SMALL_FILE_SIZE = 262144;

        /// <summary>
        /// 2 MiB. A progress-reporting download whose Content-Length exceeds this reads in
        /// BUFFER_SIZE_LARGE chunks, and a smaller one reads in BUFFER_SIZE chunks.
        /// </summary>
        private const long LARGE_BUFFER_THRESHOLD = 2097152;

        /// <summary>
        /// 256 KiB: the chunk size for the anchor download and for mid-sized progress downloads.
        /// </summary>
        private const int BUFFER_SIZE = 262144;

        /// <summary>
        /// 512 KiB: the chunk size for progress downloads above LARGE_BUFFER_THRESHOLD.
        /// </summary>
        private const int BUFFER_SIZE_LARGE = 524288;

		/// <summary>
		/// In seconds. It applies to both clients made in the constructor, and only the model
		/// listing in DownloadAllModelDataAsync can override it.
		/// </summary>
		private const int TIMEOUT = 30;

		/// <summary>
		/// Replaced wholesale by Create or CreateAsync when the base URL changes, so references
		/// kept to an older instance go stale.
		/// </summary>
		private static WebClientManager _instance;
        public static WebClientManager Instance {
            get { return _instance; }
        }

		/// <summary>
		/// Starts true for each new instance, then follows the last CheckValidTVPAsync result or
		/// SetEnabled call.
		/// </summary>
		public bool IsEnabled {
			get { return _isEnabled; }
		}

		/// <summary>
		/// Read from the based client, so it reflects the address the instance was created with.
		/// </summary>
		public string WebURL {
			get { return _client.BaseAddress.ToString(); }
		}

		public string HostName {
			get { return _client.BaseAddress.Host; }
		}

        /// <summary>
        /// Guid.Empty until a response carrying the cache ID header has been read. After that
        /// TryReadCacheIDFromResponse no longer changes it for this instance.
        /// </summary>
        public Guid ServerID {
            get { return _serverID; }
        }

		/// <summary>
		/// Needs both a cookie in the container and a name set by SignInAsync. SignOut clears the
		/// name, and that alone turns this false.
		/// </summary>
		public bool IsSignedIn {
			get { return (_cookies.Count > 0) && !string.IsNullOrEmpty(SignedInUserName); }
		}

		/// <summary>
		/// Within this class, only a successful SignInAsync sets it, and SignOut resets it to null.
		/// </summary>
		public string SignedInUserName {
			get;
			private set;
		}

		/// <summary>
		/// Gives an empty string rather than null when nobody is signed in, because
		/// UploadChecklistAsync passes it to StringContent as the Author.
		/// </summary>
		public string UserName {
			get {
				return SignedInUserName == null ? string.Empty : SignedInUserName.EmailName();
			}
		}

		/// <summary>
		/// Sends relative paths against the base address and carries most calls; the constructor
		/// assigns its final value.
		/// </summary>
		private readonly HttpClient _client = new HttpClient();

		/// <summary>
		/// Has no base address, so every URL passed to it must be absolute. It shares the based
		/// client's handler, and with it the cookies.
		/// </summary>
		private readonly HttpClient _clientUnbased = new HttpClient();

		/// <summary>
		/// Shared by both clients and by the listing client DownloadAllModelDataAsync may create,
		/// so a sign-in cookie goes out on all of them wherever the host matches.
		/// </summary>
		private readonly CookieContainer _cookies;

		/// <summary>
		/// Gate checked at the top of many calls, which then return "not enabled" or a similar
		/// value without touching the network.
		/// </summary>
		private bool _isEnabled = true;

        private Guid _serverID = Guid.Empty;

		
		/// <summary>
		/// Builds one handler for both clients so they share the cookie container. The base address
		/// is fixed here because HttpClient refuses a BaseAddress change once it has sent a
		/// request.
		/// </summary>
		private WebClientManager(Uri baseAddress) {
			_serverID = Guid.Empty;
			_cookies = new CookieContainer();

			HttpClientHandler handler = new HttpClientHandler {
				CookieContainer = _cookies,
				UseCookies = true
			};

			// A fixed 30-second timeout applies to every call on this client; a custom model
			// listing timeout goes on a client of its own.
			_client = new HttpClient(handler) {
				Timeout = TimeSpan.FromSeconds(TIMEOUT),
				BaseAddress = baseAddress
			};

			_clientUnbased = new HttpClient(handler) {
				Timeout = TimeSpan.FromSeconds(TIMEOUT)
			};
		}

		/// <summary>
		/// Same flow as CreateAsync, but the license check-in is only started and not awaited, so
		/// the sign-out and the replacement can happen before the check-in finishes.
		/// </summary>
		[Obsolete]
		public static bool Create(string webURL) {
			Uri baseAddress = new Uri(webURL);
			bool hasChanged = false;

			// Uri != compares the parsed addresses rather than the references, so passing the
			// current URL again keeps the existing instance and its sign-in.
			if ((_instance == null) || (_instance._client.BaseAddress != baseAddress)) {
				hasChanged = true;

				if (_instance != null && _instance._client.BaseAddress != baseAddress) {
					_ = BaseLicensingManager.Instance.CheckInAllFeatureLicensesAsync();
				}

				// destroy & sign out previous connections
				if ((_instance != null) && _instance.IsSignedIn) {
					_instance.SignOut();
				}

				_instance = new WebClientManager(baseAddress);
			}

			// Listeners are notified on every call, even when the instance was kept.
			ApplicationManager.Instance.NotifyTVPConnectionChanged();

			return hasChanged;
		}

		/// <summary>
		/// new Uri throws UriFormatException on a malformed URL before anything changes. On a new
		/// address, the old instance's feature licenses are checked in and awaited first, then it
		/// is signed out and replaced by a fresh instance that is enabled, signed out and has no
		/// ServerID. Returns whether a new instance was made.
		/// </summary>
		public static async Task<bool> CreateAsync(string webURL) {
			Uri baseAddress = new Uri(webURL);
			bool hasChanged = false;

			if ((_instance == null) || (_instance._client.BaseAddress != baseAddress)) {
				hasChanged = true;

				// Only reached when an instance already exists; a first creation has no licenses
				// to check in.
				if (_instance != null && _instance._client.BaseAddress != baseAddress) {
					await BaseLicensingManager.Instance.CheckInAllFeatureLicensesAsync();
				}

				// destroy & sign out previous connections
				if ((_instance != null) && _instance.IsSignedIn) {
					_instance.SignOut();
				}

				_instance = new WebClientManager(baseAddress);
			}

			ApplicationManager.Instance.NotifyTVPConnectionChanged();

			return hasChanged;
		}

		/// <summary>
		/// Probes the service and stores the outcome in the enabled flag. Returns an empty string
		/// when the service answered properly, otherwise a message to show; exceptions are turned
		/// into that message rather than thrown.
		/// </summary>
		public async Task<string> CheckValidTVPAsync(CancellationToken cancellationToken) {

			HttpResponseMessage response = null;
			bool isOK = false;
			string error;

			try {
				// An empty URI posts to the base address itself, with an empty body.
				response = await _client.PostAsync(string.Empty, new StringContent(string.Empty), cancellationToken);

				// A 200 counts only with a positive Content-Length. A missing header gives null,
				// which maps to -1, so a 200 without a declared body is also a failure.
				if (((int) response.StatusCode == 200) && (response.Content.Headers.ContentLength ?? -1) > 0) {
					string responseValidTVPMessage = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
					// A body that mentions startup means the service answered but is not ready
					// yet. It is reported as a ServiceUnavailable message, and isOK stays false.
					if (responseValidTVPMessage.Contains("Setting up") || responseValidTVPMessage.Contains("starting up")) {
						error = string.Format("A network error was detected while attempting to connect to the {0} Web Service:\nThe remote server returned an error: ({1}) StartupInProgress.", ApplicationManager.XR_PRODUCT_GROUP_NAME, HttpStatusCode.ServiceUnavailable);
					}
					else {
						// A valid probe is also the first chance to learn ServerID.
						TryReadCacheIDFromResponse(response);
						isOK = true;
                        error = string.Empty;
					}
				}
				else {
					error = string.Format("Call failed with {0}. Please try again later.", response.StatusCode);
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(string.Empty, response, ex);
			}

			// Any failure disables the instance. Later gated calls then return without a request
			// until a check succeeds or SetEnabled(true) is called.
			_isEnabled = isOK;
            return isOK ? string.Empty : error;
        }

        /// <summary>
        /// Disabling also signs out. Exceptions from SignOut are swallowed so that the flag change
        /// always stands.
        /// </summary>
        public void SetEnabled(bool isEnabled) {
            _isEnabled = isEnabled;
            if (!isEnabled && IsSignedIn) {
                try {
                    SignOut();
                }
                catch (Exception) {
                }
            }
        }

        /// <summary>
        /// Local only: no request goes to the server. Clearing the name is enough to make
        /// IsSignedIn false.
        /// </summary>
        public void SignOut() {
			SignedInUserName = null;

			// Marks each cookie that the container returns for the base address as expired.
			foreach (Cookie cookie in _cookies.GetCookies(_client.BaseAddress)) {
				cookie.Expired = true;
			}

			ApplicationManager.Instance.NotifyTVPConnectionChanged();
		}

        /// <summary>
        /// Returns an HTTP status instead of an error string, so callers can branch on codes. By
        /// default it sends a cheap HEAD request.
        /// </summary>
        public async Task<HttpStatusCode> TestEndPoint(string endPoint, bool useTVP = true, bool useHead = true) {

            // A disabled instance reports 404 without making a request.
            if (!_isEnabled) { return HttpStatusCode.NotFound; }

            // With useTVP false, endPoint must be an absolute URL, because the unbased client has
            // no base address.
            var client = useTVP ? _client : _clientUnbased;

            HttpResponseMessage response = null;
            
            try {
                if (!useHead) {
                    response = await client.GetAsync(endPoint);
                }
                else {
                    response = await client.SendAsync(new HttpRequestMessage(HttpMethod.Head, endPoint));
                }
            }
            catch (Exception ex) {
                // The error text is only logged; the result below conveys the failure.
                ErrorHandler(endPoint, response, ex);
            }

            // SeeOther stands for 'no response at all', such as a timeout or an unreachable host,
            // as opposed to a status the server sent.
            var result = (response != null) ? response.StatusCode : HttpStatusCode.SeeOther;
            Debug.Log($"[WebServer] EndPoint({endPoint}) = {result}");

            return result;

        }

		/// <summary>
		/// Not gated by the enabled flag, and url must be absolute. Returns true only for a 200;
		/// any other status or an exception gives false.
		/// </summary>
		public async Task<bool> MakeDirectCallAsync(string url) {

			HttpResponseMessage response = null;

			try {
				 response = await _clientUnbased.GetAsync(url);
				 return (int) response.StatusCode == 200;
			}
			catch (Exception ex) {
				ErrorHandler(url, response, ex);
			}

			return false;
		}

		/// <summary>
		/// The only typed getter here that passes readID, so a successful functionality fetch can
		/// also set ServerID.
		/// </summary>
		public async Task<(Functionality[] response, string error)> GetClientFunctionalityAsync(CancellationToken cancellationToken) {
			return await GetXMLAsync<Functionality[]>("/ClientApp/Functionality", cancellationToken, readID:true);
		}

		public async Task<(Preference[] preferences, string error)> GetPreferencesAsync() {
			// A leading slash resolves the path from the host root and replaces any path part of
			// the base address. Paths without one, such as the MultiUserSessions calls, are
			// appended after the base address's last slash.
			return await GetXMLAsync<Preference[]>("/ClientApp/" + ApplicationManager.Instance.Machine + "/Preferences");
		}

		public async Task<(ServerSoftwareDataList response, string error)> GetServerSoftwareDataListAsync() {
			return await GetXMLAsync<ServerSoftwareDataList>("/ClientApp/ServerSoftware");
		}

		public async Task<(Feature[] response, string error)> GetAvailableUserFeaturesAsync() {
			return await GetXMLAsync<Feature[]>("/License/UserFeatures");
		}

        public async Task<(OidcProvider[] providers, string error)> GetOIDCProvidersAsync(CancellationToken cancellationToken) {
            return await GetXMLAsync<OidcProvider[]>("/ClientApp/OidcProviders", cancellationToken);
		}

        public async Task<(AvatarInfo avatarInfo, string error)> GetAvatarInfoAsync() {
			// The signed-in name goes into the query as is; while signed out it is null, and the
			// query value is empty.
			return await GetXMLAsync<AvatarInfo>($"MultiUserSessions/avatar?email={SignedInUserName}");
		}

		public async Task<(SessionData[] sessions, string error)> GetRunningSessionsAsync() {
			return await GetXMLAsync<SessionData[]>("MultiUserSessions/GetRunning");
		}

		public async Task<(List<LibraryComponentCategory> categories, string error)>GetLibraryComponentCategoriesAsync() {
			// The categories arrive wrapped in a page object. A failed call yields a null list
			// alongside the error.
			var response = await GetXMLAsync<LibraryComponentCategoryPage>("/LibraryComponents/Categories?ContentCounts=true&HideCommon=false");
			var pageData = response.Item1;
			var error = response.Item2;
			
			return (pageData?.LibraryComponentCategories, error);
		}

		public async Task<(ItemData itemData, string error)> RequestItemDataAsync(Guid id, string itemName) {
			return await GetXMLAsync<ItemData>($"/binarymodels/{id}/{itemName}");
		}

		public async Task<(UserProfile[] profiles, string error)> GetUserProfilesAsync() {
			return await GetXMLAsync<UserProfile[]>("/UserData/UserProfiles");
		}

		public async Task<(UserRoles roles, string error)> GetUserRolesAsync() {
			return await GetXMLAsync<UserRoles>("/UserData/MyRoles");
		}

		public async Task<(ChecklistIdentifier[] availableChecklists, string error)> GetAvailableChecklistsAsync() {
			// The identifiers arrive wrapped in an AvailableChecklists object; a failed call gives
			// a null array with the error.
			var response = await GetXMLAsync<AvailableChecklists>("MultiUserSessions/Templates?DataType=Checklist");
			var identifiers = response.Item1;
			var error = response.Item2;

			return (identifiers?.ChecklistIdentifiers, error);
		}

        public async Task<(ChecklistInstanceIdentifier[] availableInstances, string error)> GetChecklistInstancesAsync(string sessionName) {

            // Uri.EscapeDataString throws on a null sessionName before any request is made, so
            // callers must pass a name.
            var response = await GetXMLAsync<TemplateInstances>("MultiUserSessions/TemplateInstances?DataType=Checklist&HasFile=True&SessionName=" + Uri.EscapeDataString(sessionName));
			var identifiers = response.Item1;
			var error = response.Item2;

			return (identifiers?.Instances, error);
		}

        /// <summary>
        /// On success, each session decodes its string content in place before the array is
        /// returned. A failed call gives null sessions and the error.
        /// </summary>
        public async Task<(SessionData[] sessions, string error)> GetSavedSessionsAsync(bool commentedOnly, CancellationToken cancellationToken) {

            var response = await GetXMLAsync<SessionData[]>("MultiUserSessions/GetPrevious?getinfo=true" + (commentedOnly ? string.Empty : "&withcommentsonly=true"), cancellationToken);
			var sessions = response.Item1;
			var error = response.Item2;

			if (sessions != null) {
				foreach (var sessionData in sessions) {
					sessionData.DecodeStringContent();
				}
			}
			
			return (sessions, error);
		}

		public async Task<(SessionComment[] comments, string error)> GetCommentsAsync(string sessionName, Guid modelId) {
			// Guid.Empty means no model filter. For example, session "A B" with no model requests
			// "CommentList/Session/A%20B", and with a model it requests
			// ".../Session/A%20B/Model/{id}".
			var response = await GetXMLAsync<SessionComment[]>("MultiUserSessions/CommentList/Session/" + Uri.EscapeDataString(sessionName) + (modelId == Guid.Empty ? string.Empty : string.Format("/Model/{0}", modelId)));

			var comments = response.Item1;
			var error = response.Item2;

			if (comments != null) {
				foreach (var comment in comments) {
					if (!string.IsNullOrEmpty(comment.Text)) {
						// Comment text comes back HTML-encoded and is decoded in place, so "&amp;"
						// becomes "&"; null or empty text is left alone.
						comment.Text = WebUtility.HtmlDecode(comment.Text);
					}
				}
			}

			return (comments, error);
		}

		// retrieve a comment by its Guid
		public async Task<(SessionComment comment, string error)> GetCommentAsync(string commentId) {
			var response = await GetXMLAsync<SessionComment[]>("MultiUserSessions/CommentInfo/" + commentId);

            var comment = response.Item1 == null || response.Item1.Length == 0 ? null : response.Item1[0];
			var error = response.Item2;

			if (comment != null && !string.IsNullOrEmpty(comment.Text)) {
				comment.Text = WebUtility.HtmlDecode(comment.Text);
			}

			return (comment, error);
		}

		public async Task<(CADFile cad, string error)> GetCADFileAsync(Guid modelID, bool includeThumbnail) {
			// The bool is formatted as "True" or "False", so the query reads image=True or
			// image=False.
			var response = await GetXMLAsync<CADFile[]>(string.Format("/Models/{0}/info?image={1}", modelID, includeThumbnail));

			var fileData = response.Item1;
			var error = response.Item2;

			// A 200 reply with an empty array falls through and returns null with an empty error
			// string, so callers must test the file, not only the error.
			if (fileData != null && fileData.Length > 0) {
				fileData[0].SetExperienceReferences();
                return (fileData[0], string.Empty);
            }

            XR.Utility.VerboseDebug.Log($"GetCADFileAsync(${modelID}) Error: {error}", LogType.Log);
			return (null, error);
		}

		/// <summary>
		/// Text fetch against the based client. Content is empty whenever error is set, and error
		/// is empty on success.
		/// </summary>
		public async Task<(string content, string error)> GetTextAsync(string url, CancellationToken cancellationToken) {
			if (!_isEnabled) { return (string.Empty, "not enabled"); }

			HttpResponseMessage response = null;
			string content = string.Empty;
			string error = string.Empty;

			try {
				response = await _client.GetAsync(url, cancellationToken);
				// Any status other than 200, including other 2xx codes, is treated as failure and
				// leaves the content empty.
				if ((int) response.StatusCode == 200) {
					content = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
				}
				else {
					error = string.Format("Error: the server {0}", response.StatusCode);
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(url, response, ex);
			}

			return (content, error);
		}

		public async Task<(string checksum, string error)> GetModelDataChecksumAsync(bool useMinimalChecksum, CancellationToken cancellationToken) {
			// Picks one of two checksum endpoints and returns the raw body text.
			return await GetTextAsync(useMinimalChecksum ? "models/checksum?includeexp=true" : "binarymodels?crc_only=true", cancellationToken);
		}

        public async Task<(string checksum, string error)> GetUserProfilesChecksumAsync() {
			// A fresh token source that nothing cancels, so the call is bounded only by the client
			// timeout; the other checksum and download helpers below do the same.
			return await GetTextAsync("UserData/UserProfiles?crc_only=true", new CancellationTokenSource().Token);
		}
	
		public async Task<(string checksum, string error)> GetRunningSessionsChecksumAsync() {
			return await GetTextAsync("MultiUserSessions/GetRunning?crc_only=true", new CancellationTokenSource().Token);
		}
		
		public async Task<(string checksum, string error)> GetSavedSessionsChecksumAsync(bool commentedOnly, CancellationToken cancellationToken) {
			return await GetTextAsync("MultiUserSessions/GetPrevious?" + (commentedOnly ? string.Empty : "all=true&") + "getinfo=true&crc_only=true", cancellationToken);
		}

		/// <summary>
		/// Fire-and-forget: callers cannot await it. Its result arrives through
		/// ApplicationManager.SetDefaultLayoutDetails, with empty strings when the reply is missing
		/// or malformed.
		/// </summary>
		public async void GetDefaultLayoutAsync() {
			string content = (await GetTextAsync("userdata/DefaultLayout", new CancellationTokenSource().Token)).content;
			
			// Splitting on both '=' and '&' flattens "k1=v1&k2=v2" into keys and values that
			// alternate.
			string [] contentArray = !string.IsNullOrEmpty(content) ? content.Split(new char[]{ '=', '&'}) : new string[]{};

			// For example, "a=1&b=2" splits into four parts, so parts [1] and [3], "1" and "2",
			// are passed on. Any count other than 4, 6 or 8, including the empty array from a
			// failed fetch, passes two empty strings.
			bool hasValidData = (contentArray.Length == 4) || (contentArray.Length == 6) || (contentArray.Length == 8); // either guid=..&name..=..&user=... or guid=..&name..=..&user=..&createdby..=..

			ApplicationManager.Instance.SetDefaultLayoutDetails(hasValidData ? contentArray[1] : string.Empty, hasValidData ? contentArray[3] : string.Empty);
		}

        /// <summary>
        /// Returns null on a non-200 reply or an exception. It is not gated by the enabled flag.
        /// </summary>
        public async Task<Texture2D> GetCompanyLogoAsync() {
            Texture2D tex = null;

			HttpResponseMessage response = null;
			string url = "userdata/companylogo.png"; 

			try {
				response = await _client.GetAsync(url);
				if ((int) response.StatusCode == 200) {
					// The 2x2 size is only a placeholder; LoadImage resizes the texture to the
					// decoded image.
					tex = new Texture2D(2, 2);
					tex.LoadImage(await response.Content.ReadAsByteArrayAsync());
				}
			}
			catch (Exception ex) {
				ErrorHandler(url, response, ex);
			}

			return tex;
		}

        /// <summary>
        /// Reads a stored anchor fully into memory. The returned bytes stay null unless the reply
        /// is a 200 with a positive Content-Length, and the progress callback runs from 0 to 1
        /// while it reads.
        /// </summary>
        public async Task<(HttpStatusCode returnCode, byte[] bytes)> DownloadWorldAnchorAsync(string name, IProgress<float> progress = null)
        {
            HttpResponseMessage response = null;
            HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;
            string uri = "MultiUserSessions/Anchor/" + name;
            byte[] bytes = null;

            try
            {
                // ResponseHeadersRead returns once the headers arrive, so Content-Length is known
                // before the body is pulled in chunks for progress.
                response = await _client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
                returnCode = response.StatusCode;
                long contentLength = response.Content.Headers.ContentLength ?? -1;
                if (returnCode == HttpStatusCode.OK && contentLength > 0)
                {
                    progress?.Report(0);
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    {
                        int numBytesRead, numBytesTotal = 0;
                        // Bodies up to 256 KiB are read in one request of their full size. For a
                        // 600,000-byte body, the reads ask for 262,144, then 262,144, then 75,712
                        // bytes.
                        int bufferSize = contentLength > SMALL_FILE_SIZE ? BUFFER_SIZE : (int)contentLength;
                        // Allocated at the full declared length up front; each read lands at
                        // offset numBytesTotal in this array.
                        byte[] tempBuffer = new byte[contentLength];
                        while (numBytesTotal < contentLength)
                        {
                            // bytesNeeded is usually BUFFER_SIZE but can be less for the final chunk
                            var bytesNeeded = contentLength - numBytesTotal < bufferSize ? contentLength - numBytesTotal : bufferSize;
                            numBytesRead = await stream.ReadAsync(tempBuffer, numBytesTotal, (int) bytesNeeded);
                            // ReadAsync returns 0 at the end of the stream; breaking here stops
                            // the loop from spinning when the body ends before Content-Length.
                            if (numBytesRead <= 0)
                            {
                                break;
                            }
                            numBytesTotal += numBytesRead;
                            progress?.Report((float) numBytesTotal / contentLength);
                        }
                        bytes = tempBuffer;
                    }
                }
                else
                {
                    Debug.LogWarning($"Failed to download file: {returnCode}");
                }
            }
            catch (Exception ex)
            {
                ErrorHandler(uri, response, ex);
            }
            finally
            {
                // Progress is set to 1 whenever a response arrived, even after a failure.
                if (response != null)
                {
                    progress?.Report(1);
                    response.Dispose();
                }
            }

            // returnCode stays ServiceUnavailable when the request threw before any response.
            return (returnCode, bytes);
        }

		/// <summary>
		/// Fetches one page of a listing and merges it with the rows the query already holds. When
		/// the fetch fails, is cancelled or is disabled, the result carries only an error.
		/// </summary>
		public async Task<ListingPageResult> DownloadSelectableDataPageAsync(BaseListingPageQuery query, CancellationToken cancellationToken) {
			if (!_isEnabled) { return new ListingPageResult("not enabled"); }

			// The query supplies the runtime page type for XML deserialization, so one method
			// serves every kind of listing page.
			Type pageType = query.GetPageType();
			string url = query.GetPaginatedQueryURL();
			
			string error = string.Empty;
			BaseSelectablesPage obtainedPage = null;

			HttpResponseMessage response = null;

			try {
				response = await _client.GetAsync(url, cancellationToken); 
				if ((int) response.StatusCode == 200) {
					var page = await response.Content.ReadAsXMLAsync(pageType).WithCancellation(cancellationToken);
					obtainedPage = page as BaseSelectablesPage;
				}
				else {
					// A non-200 reply with a body uses that body as the error; without a body, it
					// uses the status code.
					if ((response.Content.Headers.ContentLength ?? -1) > 0) {
						error = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
					}
					else {
						error = string.Format("Failed to get page data ({0})", response.StatusCode);
					}
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(url, response, ex);
			}

			// A cancellation that arrives after the page was read still discards the page, so a
			// caller never gets rows for a query it gave up on.
			if (obtainedPage == null || cancellationToken.IsCancellationRequested) {
				return new ListingPageResult(error);
			}

			// CAD listing pages need SetExperienceReferences run on each file before their
			// selectables are built.
			if (obtainedPage is ListingPageCADFiles listingPage) {
				foreach (var cadfile in listingPage.CADFiles) {
					cadfile.SetExperienceReferences();
				}
			}

			// Rows already loaded for this query come first and the new page's rows follow, so the
			// result holds everything loaded so far; Total is the server's overall count.
			var levelOfDetail = new List<ModelListingSelectable>();
			if (query.SelectablesAlreadyOnPage != null) {
				levelOfDetail.AddRange(query.SelectablesAlreadyOnPage);
			}

			levelOfDetail.AddRange(obtainedPage.GetSelectables());

			return new ListingPageResult(levelOfDetail.ToArray(), obtainedPage.Total, query, error);
		}

		public async Task DownloadProjectDataAsync(string fileName, CancellationToken cancellationToken, IProgress<float> progress = null) {
			// The bool result of DownloadToFileAsync is dropped, so callers must check the file
			// itself to learn whether it was written.
			await DownloadToFileAsync("/userdata/folders?recursive=true&includereadonly=true&includeallusers=true&contentcounts=true&IncludeOrphaned=true", fileName, progress, cancellationToken);
		}

		public async Task DownloadAllModelDataAsync(string fileName, CancellationToken cancellationToken, IProgress<float> progress = null) {
			// A value of 0 or less keeps the shared client and its 30-second timeout.
			int timeoutInSeconds = PreferenceManager.Instance.ModelListingTimeoutSeconds; 
			HttpClient client = _client;
			if (timeoutInSeconds > 0) {
				Debug.Log($"[WebServer] Custom Model Listing Web Call Timeout value obtained, setting /models call timeout to {timeoutInSeconds} seconds");
				// The shared client's timeout cannot change once it has sent a request, so the model
				// listing gets a client of its own (same cookies) with the custom timeout; other
				// calls keep the default.
				client = new HttpClient(new HttpClientHandler { CookieContainer = _cookies, UseCookies = true }) {
					Timeout = TimeSpan.FromSeconds(timeoutInSeconds),
					BaseAddress = _client.BaseAddress
				};
			}
			await DownloadToFileAsync("models", fileName, progress, cancellationToken, client);
			// DownloadToFileAsync catches its own exceptions, so this line is reached even after a
			// failed download.
			if (timeoutInSeconds > 0) { //release the listing's own client
				client.Dispose();
			}
		}

		/// <summary>
		/// The callback runs after DownloadToFileAsync returns, whether or not the file was
		/// written, because that result is ignored. The same holds for the other callback overloads
		/// below.
		/// </summary>
		public async Task DownloadCADModelAsync(Guid id, string fileName, Action cacheDataCallback, IProgress<float> progress, CancellationToken cancellationToken) {
			await DownloadToFileAsync($"binarymodels/{id}", fileName, progress, cancellationToken);

			if (cacheDataCallback != null) {
				cacheDataCallback();
			}
		}

		public async Task DownloadGuidesAsync(string fileName, IProgress<float> progress = null) {
			// The guide list is written to fileName, with no cancellation other than the client
			// timeout.
			await DownloadToFileAsync("Guides", fileName, progress, new CancellationTokenSource().Token);
		}

		public async Task DownloadScanDataAsync(string fileName, IProgress<float> progress = null) {
			await DownloadToFileAsync("NonProc", fileName, progress, new CancellationTokenSource().Token);
		}

        public async Task DownloadPanoramicDataAsync(string fileName, IProgress<float> progress = null) {
            await DownloadToFileAsync("360Viewer", fileName, progress, new CancellationTokenSource().Token);
        }


		/// <summary>
		/// NonProc/{id} is the same endpoint that the document and media downloads below use.
		/// </summary>
		public async Task DownloadScanModelAsync(Guid id, string fileName, Action cacheDataCallback, IProgress<float> progress = null) {
			await DownloadToFileAsync($"NonProc/{id}", fileName, progress, new CancellationTokenSource().Token);

			if (cacheDataCallback != null) {
				cacheDataCallback();
			}
		}

        /// <summary>
        /// Writes the panorama package for id to fileName, then runs the callback.
        /// </summary>
        public async Task DownloadPanoramaPackageAsync(Guid id, string fileName, Action cacheDataCallback, IProgress<float> progress = null) {

            await DownloadToFileAsync($"360Viewer/{id}", fileName, progress, new CancellationTokenSource().Token);

            if (cacheDataCallback != null) {
                cacheDataCallback();
            }
        }

        public async Task DownloadDocumentDataAsync(string fileName, IProgress<float> progress = null) {
			await DownloadToFileAsync("NonProc?datatype=Document", fileName, progress, new CancellationTokenSource().Token);
		}

		/// <summary>
		/// Same request as DownloadScanModelAsync, but without a callback.
		/// </summary>
		public async Task DownloadDocumentFileAsync(Guid id, string fileName, IProgress<float> progress = null) {
			await DownloadToFileAsync($"NonProc/{id}", fileName, progress, new CancellationTokenSource().Token);
		}

        public async Task DownloadNonProcMediaAsync(Guid id, string fileName, IProgress<float> progress = null)
        {
            await DownloadToFileAsync($"NonProc/{id}", fileName, progress, new CancellationTokenSource().Token);
        }

		/// <summary>
		/// The callback is a Func&lt;Task&gt; and is awaited, so the returned task completes only
		/// after caching has finished.
		/// </summary>
		public async Task DownloadExperienceAsync(Guid id, string name, string fileName, Func<Task> cacheDataCallback, IProgress<float> progress = null) {
			await DownloadToFileAsync($"Experiences/{id}/{name}", fileName, progress, new CancellationTokenSource().Token);

			if (cacheDataCallback != null) {
				await cacheDataCallback();
			}
		}

		/// <summary>
		/// Overload without the name segment; it fetches Experiences/{id}.
		/// </summary>
		public async Task DownloadExperienceAsync(Guid id, string fileName, Func<Task> cacheDataCallback, IProgress<float> progress = null) {
			await DownloadToFileAsync($"Experiences/{id}", fileName, progress, new CancellationTokenSource().Token);

			if (cacheDataCallback != null) {
				await cacheDataCallback();
			}
		}

		/// <summary>
		/// Output files use their own Output/{id} endpoint.
		/// </summary>
		public async Task DownloadOutputAsync(Guid outputID, string fileName, Action cacheDataCallback, IProgress<float> progress = null) {
			await DownloadToFileAsync($"Output/{outputID}", fileName, progress, new CancellationTokenSource().Token);

			if (cacheDataCallback != null) {
				cacheDataCallback();
			}
		}

		public async Task DownloadGuideAsync(Guid id, string fileName, Action cacheDataCallback, IProgress<float> progress = null) {
			await DownloadToFileAsync($"Guides/{id}", fileName, progress, new CancellationTokenSource().Token);

			if (cacheDataCallback != null) {
				cacheDataCallback();
			}
		}

		/// <summary>
		/// Returns DownloadToFileAsync's result: true only when the full declared length was
		/// written.
		/// </summary>
		public async Task<bool> DownloadCommentAsync(Guid commentId, string fileName, IProgress<float> progress = null) {
			return await DownloadToFileAsync($"MultiUserSessions/Comment/{commentId}", fileName, progress, new CancellationTokenSource().Token);
		}

		public async Task DownloadTemplateOriginalFileAsync(Guid templateID, string fileName, IProgress<float> progress = null) {
			// Fetches the template's original file, as opposed to an instance file, which the next
			// method fetches.
			await DownloadToFileAsync($"MultiUserSessions/Templates/{templateID}", fileName, progress, new CancellationTokenSource().Token);
		}

		public async Task DownloadTemplateInstanceFileAsync(Guid templateInstanceID, string fileName, IProgress<float> progress = null) {
			await DownloadToFileAsync($"MultiUserSessions/TemplateInstances/{templateInstanceID}", fileName, progress, new CancellationTokenSource().Token);
		}

		/// <summary>
		/// Saves a layout file (.exp).
		/// </summary>
		/// <param name="data">The byte data of the layout file</param>
		public async Task<SaveExperienceResponse> ExportFactoryLayoutAsync(Guid modelId, byte[] data, bool shouldOverwrite, string nameOverride, Guid idOverride) {
			// The Guid is wrapped in a non-null Guid?, so an Id field is always sent, Guid.Empty
			// included.
			return await ExportExperienceFileAsync("FactoryLayout", "layout.exp", modelId, data, shouldOverwrite, nameOverride, idOverride);
		}

        public async Task<SaveExperienceResponse> ExportWaypointExperienceAsync(Guid modelId, byte[] data, bool overwrite) {
            // The name is fixed to "Waypoints", and no Id field is sent.
            return await ExportExperienceFileAsync("Waypoints", "waypoints.exp", modelId, data, overwrite, "Waypoints", null);
        }

        public async Task<SaveExperienceResponse> ExportConfigurationExperienceAsync(Guid modelId, byte[] data) {
			// Neither an Overwrite nor an Id field is sent; only the name, type, model and file go
			// up.
			return await ExportExperienceFileAsync("SwapConfiguration", "configuration.exp", modelId, data, null, "SwapConfiguration", null);
		}
		
        /// <summary>
        /// Returns an empty string on success, otherwise a message. The session cookie from the
        /// reply is kept by the shared handler.
        /// </summary>
        public async Task<string> SignInAsync(string name, string password) {
			if (!_isEnabled) { return "server not enabled"; }

            var content = new StringBuilder();
            // The field names are plain ASCII, so EscapeUriString leaves them unchanged. The
            // values go through EscapeDataString, so '&', '=' or '+' in an email or password
            // cannot split the form.
            content.Append(Uri.EscapeUriString("Email") + "=" + Uri.EscapeDataString(name) + "&");
			content.Append(Uri.EscapeUriString("Password") + "=" + Uri.EscapeDataString(password) + "&");
			content.Append(Uri.EscapeUriString("DeviceType") + "=" + Uri.EscapeDataString(ApplicationManager.Instance.DeviceModel));

			var (response, error) = await PostTextAsync("SignIn", content.ToString());
			var result = string.Empty;

			// Any status is read here. A transport failure leaves response null, and error holds
			// ErrorHandler's text.
			if (response != null) {
				string response_string = await response.Content.ReadAsStringAsync();
				bool isSignedIn = false;

				if ((int) response.StatusCode == 200) {
					// A 200 alone is not enough; the body must also contain "successful" before
					// the name is stored.
					isSignedIn = response_string.Contains("successful");

					if (isSignedIn) {
						SignedInUserName = name;
						ApplicationManager.Instance.NotifyTVPConnectionChanged();
					}
				}

				if (!isSignedIn) {
					Debug.Log(string.Format("Failed to sign in [{0}] {1}", response.StatusCode, response_string));
					result = "Failed to sign in: " + response_string;
				}
			}
			else {
				// Falls back to a generic message when there is neither a response nor error text.
				result = string.IsNullOrEmpty(error) ? "Failed to sign in" : error;
			}

			return result;
		}

		/// <summary>
		/// Status mapping: 200 gives the license bytes; 202 gives the body as error with
		/// isLicenseError set; 204 gives the body with isUnregistered set; any other status gives a
		/// formatted failure; no response gives the transport error.
		/// </summary>
		public async Task<LicenseResult> RequestLicenseAsync(string machineId, CancellationToken cancellationToken) {

			var content = new StringBuilder();
			content.AppendFormat("MachineId={0}&", Uri.EscapeUriString(machineId));
			content.AppendFormat("LicenceType={0}&", ApplicationManager.Instance.IsProApp ? "pro" : "free");
			content.AppendFormat("MachineType={0}&", ApplicationManager.Instance.Machine);
			content.AppendFormat("UserName={0}", Environment.UserName);

			var (response, error) = await PostTextAsync("License/GetMachineLicenseFile", content.ToString(), cancellationToken);
			
			var result = new LicenseResult();

			if (response != null) {
				// license request success
				if ((int) response.StatusCode == 200) {
					var license = await response.Content.ReadAsByteArrayAsync().WithCancellation(cancellationToken);
					result.license = license;
				}
				// license request fails (caused by invalid license, content, user credentials, etc)
				else {
					// some errors (such as http 202) return a string of actual valid data rather than an error
					var data = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
					result.error = data;

					if ((int) response.StatusCode == 202) {
						result.isLicenseError = true;
					}
					else if ((int) response.StatusCode == 204) {
						result.isUnregistered = true;
					}
					// else we assume everything is actually an error however and flag as such
					else {
						// For example, a 500 with body "x" gives "Call failed with
						// InternalServerError:\nx\nPlease try again later.".
						result.error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, result.error);
					}
				}
			}
			else {
				result.error = error;
			}

			return result;
		}

		/// <summary>
		/// Same status mapping as RequestLicenseAsync, without cancellation, plus one optional
		/// retry with a fallback feature.
		/// </summary>
		public async Task<LicenseResult> RequestFeatureLicenseAsync(string machineId, string feature, string fallbackFeature = "") {

			var content = new StringBuilder();
			content.AppendFormat("MachineId={0}", Uri.EscapeUriString(machineId));
			content.AppendFormat("&Feature={0}", Uri.EscapeUriString(feature));

			var (response, error) = await PostTextAsync("License/GetMachineLicenseFeatureFile", content.ToString());

			var result = new LicenseResult();

			if (response != null) {
				// license request success
				if ((int) response.StatusCode == 200) {
					var license = await response.Content.ReadAsByteArrayAsync();
					result.license = license;
				}
				// license request fails (caused by invalid license, content, user credentials, etc)
				else {

                    if (!string.IsNullOrEmpty(fallbackFeature))
                    {
                        // The retry passes no fallback, so at most one retry happens. It fires on
                        // any non-200, 202 and 204 included, and its result replaces this one.
                        return await RequestFeatureLicenseAsync(machineId, fallbackFeature);
                    }

					// some errors (such as http 202) return a string of actual valid data rather than an error
					var data = await response.Content.ReadAsStringAsync();
					result.error = data;

					if ((int) response.StatusCode == 202) {
						result.isLicenseError = true;
					}
					else if ((int) response.StatusCode == 204) {
						result.isUnregistered = true;
					}
					// else we assume everything is actually an error however and flag as such
					else {
						result.error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, result.error);
					}
				}
			}
			else {
				result.error = error;
			}

			return result;
		}

		/// <summary>
		/// Checks out a feature for the user, with the same status mapping and single fallback
		/// retry as RequestFeatureLicenseAsync.
		/// </summary>
		public async Task<LicenseResult> CheckoutUserLicenseFeatureFileAsync(string machineId, string feature, string fallbackFeature = "") {
			
			var content = new StringBuilder();
			content.AppendFormat("MachineId={0}", Uri.EscapeUriString(machineId));
			content.AppendFormat("&Feature={0}", Uri.EscapeUriString(feature));

			var (response, error) = await PostTextAsync("License/CheckoutUserLicenseFeatureFile", content.ToString());

			var result = new LicenseResult();

			if (response != null) {
				// license request success
				if ((int) response.StatusCode == 200) {
					var license = await response.Content.ReadAsByteArrayAsync();
					result.license = license;
				}
				// license request fails (caused by invalid license, content, user credentials, etc)
				else {

					if (!string.IsNullOrEmpty(fallbackFeature)) {
						// The recursive call has an empty fallback, so it ends after one extra
						// request.
						return await CheckoutUserLicenseFeatureFileAsync(machineId, fallbackFeature);
					}

					// some errors (such as http 202) return a string of actual valid data rather than an error
					var data = await response.Content.ReadAsStringAsync();
					result.error = data;

					if ((int) response.StatusCode == 202) {
						result.isLicenseError = true;
					}
					else if ((int) response.StatusCode == 204) {
						result.isUnregistered = true;
					}
					// else we assume everything is actually an error however and flag as such
					else {
						result.error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, result.error);
					}
				}
			}
			else {
				result.error = error;
			}

			return result;
		}

		/// <summary>
		/// Returns an empty string on a 200, otherwise a message; a transport failure returns
		/// ErrorHandler's text.
		/// </summary>
		public async Task<string> CheckInUserLicenseFeatureFileAsync(string featureCheckoutID, string featureCheckInKey) {

			var content = new StringBuilder();
			content.AppendFormat("CheckoutId={0}", Uri.EscapeUriString(featureCheckoutID));

			// The key is optional. With it the body reads "CheckoutId=...&CheckinKey=...", and
			// without it just "CheckoutId=...".
			if (!string.IsNullOrEmpty(featureCheckInKey)) {
				content.AppendFormat("&CheckinKey={0}", Uri.EscapeDataString(featureCheckInKey));
			}
			
			var (response, error) = await PostTextAsync("License/CheckinUserLicenseFeatureFile", content.ToString());

			if (response != null){

				if ((int) response.StatusCode == 200) {
					return string.Empty;
				}
				
				error = await response.Content.ReadAsStringAsync();

				// For 202 and 204 the raw body is returned as the message; other statuses get the
				// formatted failure text.
				if ((int) response.StatusCode != 202 && (int) response.StatusCode != 204) {
					error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, error);
				}
			}

			return error;
		}

		/// <summary>
		/// Same status mapping as RequestLicenseAsync, for an existing checkout ID.
		/// </summary>
		public async Task<LicenseResult> RetainUserLicenseFeatureFileAsync(string featureCheckoutID) {

			var content = new StringBuilder();
			content.AppendFormat("CheckoutId={0}", Uri.EscapeUriString(featureCheckoutID));

			var (response, error) = await PostTextAsync("License/RetainCheckout", content.ToString());

			var result = new LicenseResult();

			if (response != null) {
				// license request success
				if ((int) response.StatusCode == 200) {
					var license = await response.Content.ReadAsByteArrayAsync();
					result.license = license;
				}
				// license request fails (caused by invalid license, content, user credentials, etc)
				else {
					
					// some errors (such as http 202) return a string of actual valid data rather than an error
					var data = await response.Content.ReadAsStringAsync();
					result.error = data;

					if ((int) response.StatusCode == 202) {
						result.isLicenseError = true;
					}
					else if ((int) response.StatusCode == 204) {
						result.isUnregistered = true;
					}
					// else we assume everything is actually an error however and flag as such
					else {
						result.error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, result.error);
					}
				}
			}
			else {
				result.error = error;
			}

			return result;
		}

		public async Task<LicenseResult> CheckInRetainedUserLicenseFeatureFileAsync(string featureCheckoutID, string featureCheckInKey) {
			
			var content = new StringBuilder();
			content.AppendFormat("CheckoutId={0}&", Uri.EscapeUriString(featureCheckoutID));
			content.AppendFormat("CheckinKey={0}", Uri.EscapeDataString(featureCheckInKey));
			
			var (response, error) = await PostTextAsync("License/RetainCheckoutReturn", content.ToString());

			// Starts from PostTextAsync's error, which is empty whenever a response exists, so the
			// += below yields just the body in that case.
			var result = new LicenseResult() {error = error};

			if (response != null) {
				// license request success
				if ((int) response.StatusCode == 200) {
					var license = await response.Content.ReadAsByteArrayAsync();
					result.license = license;
				}
				// license request fails (caused by invalid license, content, user credentials, etc)
				else {
					
					result.error += await response.Content.ReadAsStringAsync();
					
					if ((int) response.StatusCode == 202) {
						result.isLicenseError = true;
					}
					else if ((int) response.StatusCode == 204) {
						result.isUnregistered = true;
					}
					else {
						result.error = string.Format("Call failed with {0}:\n{1}\nPlease try again later.", response.StatusCode, result.error);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Fire-and-forget: the caller neither waits for the post nor sees its outcome.
		/// </summary>
		public async void HeartbeatUserLicenseFeatureFileAsync(string featureCheckoutID) {

			var content = "CheckoutId=" + Uri.EscapeUriString(featureCheckoutID);

			var (response, error) = await PostTextAsync("License/HeartbeatUserLicenseFeatureFile", content);

			if (response != null) {
				if ((int) response.StatusCode != 200) {
					if (string.IsNullOrEmpty(error)) {
						error = await response.Content.ReadAsStringAsync();
					}
				}
			}
		}

		/// <summary>
		/// Returns the server's text on a 200. Any other status or a transport failure yields the
		/// same fixed message.
		/// </summary>
		public async Task<string> LicenseErrorAsync(string machineId, int errorCode, CancellationToken cancellationToken) {

			var content = new StringBuilder();
			content.AppendFormat("MachineId={0}&", Uri.EscapeUriString(machineId));
			content.AppendFormat("LicenceType={0}&", ApplicationManager.Instance.IsProApp ? "pro" : "free");
			content.AppendFormat("MachineType={0}&", ApplicationManager.Instance.Machine);
			content.AppendFormat("ErrorReason={0}", errorCode);

			var (response, error) = await PostTextAsync("License/GetMachineLicenseFailure", content.ToString(), cancellationToken);
			string result = (response != null && (int)response.StatusCode == 200) ? await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken) :
				"Could not connect to the Web Service - please try again later.";
			return result;
		}

        /// <summary>
        /// Returns the port the service reports for the new session. The port is -1 with an error
        /// when disabled, on a failed post, or on any non-200 status.
        /// </summary>
        public async Task<(int port, string error)> CreateSessionAsync(string userName, string sessionName, bool isAllUsers, string[] users, CancellationToken cancellationToken) {

			if (!_isEnabled) {
				return (-1, "server not enabled");
			}

            var content = new StringBuilder();
            content.AppendFormat("name={0}&", Uri.EscapeDataString(sessionName));
			content.AppendFormat("creator={0}", Uri.EscapeDataString(userName));
			// Ten years ahead of local time, in a round-trip pattern with fractional seconds and
			// the UTC offset, escaped because of the ':' and '+' signs.
			content.AppendFormat("&ValidTo={0}", Uri.EscapeDataString(DateTime.Now.AddYears(10).ToString("yyyy-MM-ddTHH:mm:ss.fffffffzzz"))); // DateTime 10 years into future - roundtrip format

			// InviteAll takes precedence over any user list, and a null or empty list invites no
			// one.
			if (isAllUsers) {
				content.AppendFormat("&InviteAll=true");
			}
			else if (users != null && users.Length > 0) {
				foreach (var user in users) {
					// The InviteeUserId key is repeated once per user, which a form body allows.
					content.AppendFormat("&InviteeUserId={0}", Uri.EscapeUriString(user));
				}
			}

			var (response, error) = await PostTextAsync("MultiUserSessions/Start", content.ToString(), cancellationToken);
            int port = -1;
			if (response != null) {
				var contentString = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
				if ((int) response.StatusCode == 200) {
					// int.Parse throws FormatException on a non-numeric body, and this line is
					// outside any try, so that exception reaches the caller.
					port = int.Parse(contentString);
				}
				else if ((int) response.StatusCode == 409) { 
					error = "The session could not be opened as it may currently be running - try to join the session";
				}
				else if (string.IsNullOrEmpty(error)) {
					error = string.IsNullOrEmpty(contentString) ? "The session could not be created." : contentString;
				}
			}
			return (port, error);
		}

		/// <summary>
		/// Fire-and-forget notice that this machine joined a session; the reply body is read and
		/// dropped.
		/// </summary>
		public async void NotifyConnectToSessionAsync(string id, string sessionName) {
			if (!_isEnabled) {return;}
			var content = new StringBuilder();

			content.AppendFormat("MachineId={0}&", Uri.EscapeDataString(id));
			content.AppendFormat("SessionName={0}", Uri.EscapeDataString(sessionName));
			
			var (response, error) = await PostTextAsync("MultiUserSessions/UserConnection", content.ToString());

			if (response != null) {
				await response.Content.ReadAsStringAsync();
			}
		}

		/// <summary>
		/// Returns an empty string on a 200, the body or a fixed message on other statuses, and the
		/// transport error when no response came.
		/// </summary>
		public async Task<string> CloseSessionAsync(string sessionName) {
			if (!_isEnabled) { return "not enabled"; }

			var (response, error) = await PostTextAsync("MultiUserSessions/Stop", ("name=" + Uri.EscapeDataString(sessionName)));

			var result = string.Empty;
			if (response != null) {
				string response_string = await response.Content.ReadAsStringAsync();
				if ((int) response.StatusCode != 200) {
					result = !string.IsNullOrEmpty(response_string) ? response_string : "Failed to close session.";
				}
			}
			else {
				result = error;
			}

			return result;
		}

		/// <summary>
		/// Returns an empty string on success, otherwise the reply body, a fixed message, or the
		/// transport error.
		/// </summary>
		public async Task<string> SaveSessionAsync(string sessionName, Guid modelId, string experienceName) {
			if (!_isEnabled) { return "not enabled"; }

			// write session data into builder attributes may need HTML escaping
			StringBuilder content = new StringBuilder();
			// EscapeURL writes a space as '+' and EscapeDataString writes it as %20; both decode
			// to a space in a form body.
			content.AppendFormat("{0}={1}", UnityWebRequest.EscapeURL("SessionName"), Uri.EscapeDataString(sessionName));
			content.AppendFormat("&{0}={1}", UnityWebRequest.EscapeURL("ModelId"), UnityWebRequest.EscapeURL(modelId.ToString()));
			// The experience name is optional and is left out when empty.
			if (!string.IsNullOrEmpty(experienceName)) {
				content.AppendFormat("&{0}={1}", UnityWebRequest.EscapeURL("ExperienceName"), UnityWebRequest.EscapeURL(experienceName));
			}

			var (response, error) = await PostTextAsync("MultiUserSessions/Save", content.ToString());

			if (response != null) {
				if ((int) response.StatusCode != 200) {
					error = await response.Content.ReadAsStringAsync();
					if (string.IsNullOrEmpty(error)) {
						error = "Failed to close session.";
					}
				}
			}

			return error;
		}

		/// <summary>
		/// Returns an empty string on a 200, otherwise the body, a fixed message, or the transport
		/// error.
		/// </summary>
		public async Task<string> DeleteCommentAsync(Guid commentID) {

			var (response, error) = await PostTextAsync("MultiUserSessions/DeleteComments", "Id=" + UnityWebRequest.EscapeURL(commentID.ToString()));

			if (response != null && (int) response.StatusCode != 200) {
				error = await response.Content.ReadAsStringAsync();
				if (string.IsNullOrEmpty(error)) {
					error = "Failed to delete Comment";
				}
			}

			return error;
		}

		/// <summary>
		/// Returns the new instance ID parsed from a 200 body, or Guid.Empty with an error.
		/// </summary>
		public async Task<(Guid templateInstanceID, string error)> CheckoutNewTemplateInstanceAsync(Guid templateID, string templateName, string templateDescription, string sessionName) {
			StringBuilder content = new StringBuilder();
			content.AppendFormat("Name={0}&", UnityWebRequest.EscapeURL(templateName));
			content.AppendFormat("Description={0}&", UnityWebRequest.EscapeURL(templateDescription));
			content.AppendFormat("SessionName={0}", Uri.EscapeDataString(sessionName));
			var (response, error) = await PostTextAsync($"MultiUserSessions/NewTemplateInstance/{templateID}", content.ToString());

			Guid result = Guid.Empty;
			if (response != null) {
				string contentString = await response.Content.ReadAsStringAsync();
				if ((int) response.StatusCode == 200) {
					// A 200 whose body is not a GUID still returns Guid.Empty, now with an error
					// that quotes the body.
					if (!Guid.TryParse(contentString, out result)) {
						error = "Failed to checkout Checklist - invalid Guid returned (" + contentString + ")";
                    }
				}
                else
                {
                    error = "Failed to checkout Checklist";    
                }
			}

			return (result, error);
		}

		/// <summary>
		/// Any non-200 reply replaces the body text with a fixed message.
		/// </summary>
		public async Task<string> DeleteTemplateInstanceAsync(Guid templateInstanceID) {

			var (response, error) = await PostTextAsync("MultiUserSessions/DeleteTemplateInstances", "Id=" + UnityWebRequest.EscapeURL(templateInstanceID.ToString()));

			if (response != null && (int) response.StatusCode != 200) {
				await response.Content.ReadAsStringAsync();
				error = "Failed to delete Checklist Instance";
			}

			return error;
		}

		/// <summary>
		/// Not gated by the enabled flag. Returns an empty string on success, a fixed message on
		/// non-200, or the transport error.
		/// </summary>
		public async Task<string> RegisterAsync(string userName, string company, string email, string machineId, string machineName) {
			var content = new StringBuilder();
			content.AppendFormat("{0}={1}&", UnityWebRequest.EscapeURL("ContactName"), UnityWebRequest.EscapeURL(userName));
			content.AppendFormat("{0}={1}&", UnityWebRequest.EscapeURL("CompanyName"), UnityWebRequest.EscapeURL(company));
			content.AppendFormat("{0}={1}&", UnityWebRequest.EscapeURL("EmailAddress"), UnityWebRequest.EscapeURL(email));
			content.AppendFormat("{0}={1}&", UnityWebRequest.EscapeURL("MachineId"), UnityWebRequest.EscapeURL(machineId));
			content.AppendFormat("{0}={1}", UnityWebRequest.EscapeURL("MachineDesc"), UnityWebRequest.EscapeURL(machineName));

            var (response, error) = await PostTextAsync("License/RequestTrialLicense", content.ToString());

			if (response != null && (int) response.StatusCode != 200) {
				await response.Content.ReadAsStringAsync();
                error = "Failed to register";
			}

			return error;
		}

        /// <summary>
        /// Posts the ID token as a form field and the access token as a bearer header. Returns an
        /// empty string on a 200, otherwise a message. It does not set SignedInUserName.
        /// </summary>
        public async Task<string> SignInOIDCAsync(string idToken, string accessToken) {
            HttpResponseMessage response = null;
            var uri = "OidcSignIn";
            var error = String.Empty;

            try {
                // The name "id_token" and a token value are left unchanged by EscapeUriString,
                // since neither contains characters it escapes.
                var content = new StringContent($"{Uri.EscapeUriString("id_token")}={Uri.EscapeUriString(idToken)}", Encoding.UTF8, CONTENT_TYPE_URLENCODED);
                using (var request = new HttpRequestMessage(HttpMethod.Post, uri)) {
                    request.Content = content;
                    // The header is set on this request only, so it does not stick to the shared
                    // client for later calls.
                    request.Headers.Add("Authorization", $"Bearer {accessToken}");
                    response = await _client.SendAsync(request);
                    var responseData = await response.Content.ReadAsStringAsync();
                    // The full reply is logged whatever its status.
                    Debug.Log($"[WebServer] {uri}: response={responseData}");
                    if ((int) response.StatusCode != 200) {
                        error = string.Format("Call failed with {0}. Please try again later.", response.StatusCode);
                    }
                }
            }
            catch (Exception ex) {
                error = ErrorHandler(uri, response, ex);
            }

            return error;
		}

		/// <summary>
		/// Returns null when disabled, the guide name on a 200, and otherwise the error text, which
		/// stays empty for a non-200 reply without an exception.
		/// </summary>
		public async Task<string> ExportGuideAsync(string guideId, byte[] data, string guideName, bool overwrite, string folderId, string layoutId) {
			if (!_isEnabled) { return null; }

			HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;
			HttpResponseMessage response = null;
			string uri = "Guides";
			string error = string.Empty;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent(guideName), "Name");
				content.Add(new StringContent(guideId), "Id");
				content.Add(new StringContent(overwrite.ToString()), "Overwrite");
				if (!string.IsNullOrEmpty(folderId)) {
					content.Add(new StringContent(folderId), "Folder");
				}

				// A new guide carries its Layout field. StringContent throws ArgumentNullException
				// on a null layoutId; that is caught and reported as an invalid call.
				if (!overwrite) {
					content.Add(new StringContent(layoutId), "Layout");
				}
				content.Add(new ByteArrayContent(data), "file", "guide.exp");
				response = await _client.PostAsync(uri, content);
				returnCode = response.StatusCode;
				await response.Content.ReadAsStringAsync();
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			// returnCode stays ServiceUnavailable if the post threw, so that path returns
			// ErrorHandler's text.
			return ((int) returnCode == 200) ? guideName : error;
		}

        /// <summary>
        /// Uploads an image or video to the caller's own folder and returns the ID the service
        /// assigns. The ID stays Guid.Empty on failure or when the reply's ID does not parse.
        /// </summary>
        public async Task<(Guid uploadedMediaGUID, string error)> ExportNonProcMediaAsync(byte[] data, string mediaType) {
			if (!_isEnabled) {
				return (Guid.Empty, "not enabled");
			}

			HttpResponseMessage response = null;
            Guid uploadedMediaGuid = Guid.Empty;
			string uri = "NonProc/Upload";
			string error = string.Empty;

			try {
				// Only "PathAnalysisVideo" is named as an .mp4 file; any other type is named as a
				// .png image.
				bool isVideo = (mediaType == "PathAnalysisVideo");
				string prefix = isVideo ? "PathAnalysisVideo_" : "Image_"; 
                string suffix = isVideo ? ".mp4" : ".png";
				// Named from a local-time stamp in the pattern ddMMMyy-HHmmss, so two uploads in
				// the same second get the same name.
				string mediaFileName = $"{prefix}{DateTime.Now:ddMMMyy-HHmmss}{suffix}";

				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent("Self"), "UploadFolder");
				content.Add(new StringContent(mediaType), "DataType");
				content.Add(new ByteArrayContent(data), "file", mediaFileName);
				
				response = await _client.PostAsync(uri, content);
				if ((int) response.StatusCode == 200) {
					string responseString = await response.Content.ReadAsStringAsync();
					
					if (!string.IsNullOrEmpty(responseString)) {
                        // Reads the first entry's fileId from the JSON reply. If the reply has no
                        // files entry, this throws inside the try and is reported through
                        // ErrorHandler, and a non-GUID fileId just leaves Guid.Empty.
                        Guid.TryParse(GetUploadNonProcMediaResponseFromJSON(responseString).files[0].fileId, out uploadedMediaGuid);
					}
					else {
						error = "No content available";
					}
				}
				else { 
					error = string.Format("media export failed with code {0}", response.StatusCode);
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

            return (uploadedMediaGuid, error);
        }

        /// <summary>
        /// Returns the status plus the body as error on non-200. When disabled or when the post
        /// throws, the status is ServiceUnavailable.
        /// </summary>
        public async Task<(HttpStatusCode returnCode, string error)> ExportImageAsync(byte[] data, string imageType) {

			if (!IsEnabled) {
				return (HttpStatusCode.ServiceUnavailable, "not available");
			}

			HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;
			HttpResponseMessage response = null;
			string uri = "NonProc/Upload";
			string error = string.Empty;
            // Only "360ViewerImage" gets its own prefix; every type is uploaded as a .png file.
            var prefix = imageType == "360ViewerImage" ? "360Image_" : "Image_";
            var suffix = ".png";
            string imageFileName = $"{prefix}{DateTime.Now:ddMMMyy-HHmmss}{suffix}";

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent("Self"), "UploadFolder");
				content.Add(new StringContent(imageType), "DataType");
				content.Add(new ByteArrayContent(data), "file", imageFileName);
				
				response = await _client.PostAsync(uri, content);
				returnCode = response.StatusCode;
				
                string responseString = await response.Content.ReadAsStringAsync();
                if ((int) returnCode != 200) {
                    error = responseString;
                }
            }
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return (returnCode, error);
		}

		/// <summary>
		/// Only an exception sets error; for any reply the status is returned for the caller to
		/// judge.
		/// </summary>
		public async Task<(HttpStatusCode returnCode, string error)> UploadWorldAnchorAsync(string name, byte[] anchor) {
			if (!_isEnabled) {
				return (HttpStatusCode.ServiceUnavailable, "not enabled");
			}

			HttpResponseMessage response = null;
			HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;
			string uri = "MultiUserSessions/Anchor/" + name;
			string error = string.Empty;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent("Self"), "WorldAnchor");
				content.Add(new ByteArrayContent(anchor), "file", "sharedanchor.dat");
				response = await _client.PostAsync(uri, content);
				returnCode = response.StatusCode;
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return (returnCode, error);
		}
		
		/// <summary>
		/// The (string)null cast picks the file-path overload rather than this method calling
		/// itself.
		/// </summary>
		public async Task<(Guid commentId, string error)> UploadCommentAsync(CommentData comment, bool shouldOverwrite) {
			return await UploadCommentAsync(comment, (string)null, shouldOverwrite);
		}

		/// <summary>
		/// Returns the comment ID parsed from a 200 body, or Guid.Empty with an error. The file
		/// stream, if one is opened, is closed before returning.
		/// </summary>
		public async Task<(Guid commentId, string error)> UploadCommentAsync(CommentData comment, string fileName, bool shouldOverwrite) {
			if (!_isEnabled) {
				return (Guid.Empty, "not enabled");
			}

			HttpResponseMessage response = null;
			Guid uploadedCommentGuid = Guid.Empty;
			string uri = "MultiUserSessions/Comment";
			string error = string.Empty;
			FileStream stream = null;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent(comment.sessionName), "SessionName");
				content.Add(new StringContent(comment.modelId.ToString()), "ModelId");
				content.Add(new StringContent("0,0,0"), "ModelRotation");
				content.Add(new StringContent(!string.IsNullOrEmpty(comment.displayOffset) ? comment.displayOffset : "0,0,0"), "DisplayOffset");

				// This runs inside the try, so a missing local user or avatar is reported through
				// ErrorHandler rather than thrown.
				string userName = BaseNetworkClientMain.Instance.LocalUserBehaviour.AvatarData.userName; // if shouldOverwrite then use the incoming name (name of the other user) else who we are!
				if (shouldOverwrite) {
					content.Add(new StringContent(comment.commentId.ToString()), "Id");
					// Overwriting sends the existing comment's ID and the flag, and keeps the
					// comment's original author.
					content.Add(new StringContent(shouldOverwrite.ToString()), "Overwrite");
					userName = comment.author;
				}
				
				content.Add(new StringContent(userName), "Author");
				if (!string.IsNullOrEmpty(comment.componentInstance)) {
					content.Add(new StringContent(comment.componentInstance), "ComponentInstanceId");
				}
				if (!string.IsNullOrEmpty(comment.type)) {
					content.Add(new StringContent(comment.type), "CommentType");
				}
				if (!string.IsNullOrEmpty(comment.text)) {
					content.Add(new StringContent(comment.text), "CommentText");
				}
				if (!string.IsNullOrEmpty(comment.userPosition)) {
					content.Add(new StringContent(comment.userPosition), "UserPosition");
				}
				if (!string.IsNullOrEmpty(comment.userRotation)) {
					content.Add(new StringContent(comment.userRotation), "UserRotation");
				}
				if (!string.IsNullOrEmpty(comment.modelPosition)) {
					content.Add(new StringContent(comment.modelPosition), "ModelPosition");
				}
				if (!string.IsNullOrEmpty(comment.experienceName)) {
					content.Add(new StringContent(comment.experienceName), "ExperienceName");
				}
				if (!string.IsNullOrEmpty(comment.PlacementType)) {
					content.Add(new StringContent(comment.PlacementType), "PlacementType");
				}
				// Inline bytes win over a file path. The file is opened only when no data is set,
				// and it is sent under its base name in a "document" part.
				if (comment.data != null) {
					content.Add(new ByteArrayContent(comment.data), "file", comment.type + "." + comment.fileExtension);
				}
				else if (fileName != null) {
					stream = File.OpenRead(fileName);
					content.Add(new StreamContent(stream), "document", Path.GetFileName(fileName));
				}

				response = await _client.PostAsync(uri, content);

				// ReasonPhrase is the status text of the reply, not its body.
				if ((int) response.StatusCode != 200) {
					error = "Failed to upload comment (" + response.ReasonPhrase + ")";
				}
				else {
					string responseString = await response.Content.ReadAsStringAsync();
					if (uploadedCommentGuid == Guid.Empty) {
						Guid.TryParse(responseString, out uploadedCommentGuid);	
					}
					
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			// Closed only after the post has finished, because the stream must stay open while the
			// multipart body is sent; this also runs after a caught exception.
			stream?.Close();

			return (uploadedCommentGuid, error);
		}

		/// <summary>
		/// Sends only the fields that change, along with the current author and session, and leaves
		/// the others as they are.
		/// </summary>
		public async Task<(Guid commentId, string error)> UpdateCommentAsync(
			Guid commentID,
			Vector3? newDisplayOffset = null,
			string newCommentText = null
		) {
			if (!_isEnabled) {
				return (Guid.Empty, "not enabled");
			}

			HttpResponseMessage response = null;
			string uri = $"MultiUserSessions/Comment/{commentID}";
			string error = string.Empty;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent(BaseNetworkClientMain.Instance.LocalUserBehaviour.AvatarData.userName), "Author");
				content.Add(new StringContent(MultiUserGlobalData.SessionName), "SessionName");
				if (newDisplayOffset != null) {
					content.Add(new StringContent(newDisplayOffset.Value.ToFullString()), "DisplayOffset");	
				}
				if (!string.IsNullOrEmpty(newCommentText)) {
					content.Add(new StringContent(newCommentText), "CommentText");	
				}
				// Only exceptions set error. The reply status is not checked, and commentID is
				// returned unchanged.
				response = await _client.PutAsync(uri, content);
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return (commentID, error);
		}

		/// <summary>
		/// Returns an empty string on success, a fixed message on non-200, or ErrorHandler's text.
		/// </summary>
		public async Task<string> UploadChecklistAsync(Checklist checklist, Guid templateInstanceID, bool isAdHoc) {

			// Ad-hoc checklists use their own endpoint. Template checklists go through the comment
			// upload and add a TemplateInstanceId.
			string uri = isAdHoc ? "/MultiUserSessions/UploadAdhocChecklist" : "/MultiUserSessions/Comment";

			string error = string.Empty;
			HttpResponseMessage response = null;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent(checklist.SessionName), "SessionName");
				content.Add(new StringContent(checklist.ModelId.ToString()), "ModelId");
				content.Add(new StringContent(UserName), "Author");
				content.Add(new StringContent("Checklist"), "Type");
				content.Add(new StringContent(checklist.UserPosition), "UserPosition");
				content.Add(new StringContent(checklist.UserRotation), "UserRotation");
				content.Add(new StringContent(checklist.ModelPosition), "ModelPosition");
				content.Add(new StringContent("0,0,0"), "ModelRotation");
				if (!isAdHoc) {
					content.Add(new StringContent(templateInstanceID.ToString()), "TemplateInstanceId");
				}
				if (!string.IsNullOrEmpty(checklist.ExperienceName)) {
					content.Add(new StringContent(checklist.ExperienceName), "ExperienceName");
				}
				// The zip part is skipped when there is no data, so the post can go up with form
				// fields only.
				if (checklist.ZipData != null && checklist.ZipData.Length > 0) {
					content.Add(new ByteArrayContent(checklist.ZipData), "file", "Checklist.zip");
				}

				response = await _client.PostAsync(uri, content);
				if ((int) response.StatusCode != 200) {
					await response.Content.ReadAsStringAsync();
					error = "Failed to upload Checklist";
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return error;
		}

		/// <summary>
		/// Posts the zip as a new MaterialConfiguration experience for the model. Returns an empty
		/// string on success.
		/// </summary>
		public async Task<string> UploadMaterialConfigurationAsync(Guid modelId, byte[] zipBytes) { 
			
			string uri = "Experiences";

			string error = string.Empty;
			HttpResponseMessage response = null;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent("MaterialConfiguration"), "Name");
				content.Add(new StringContent("MaterialConfiguration"), "Type");
				content.Add(new StringContent(modelId.ToString()), "Models");
				// Always sent as a new experience; this call never overwrites.
				content.Add(new StringContent("False"), "Overwrite");

				if (zipBytes != null && zipBytes.Length > 0) {
					content.Add(new ByteArrayContent(zipBytes), "file", "MaterialConfiguration.exp");
				}

				response = await _client.PostAsync(uri, content);
				if ((int) response.StatusCode != 200) {
					await response.Content.ReadAsStringAsync();
					error = "Failed to upload material configuration";
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return error;
		}

		public async Task<string> DeleteExperienceAsync(Guid experienceID) {
			// The ID travels in a multipart body sent with DELETE, not in the path.
			MultipartFormDataContent content = new MultipartFormDataContent();
			content.Add(new StringContent(experienceID.ToString()), "Id");
			content.Add(new StringContent("true"), "DeleteOutput");

			var (response, error) = await DeleteAsync("Experiences", content);

			if (response != null) {
				string contentString = null;
				// A missing Content-Length counts as 0 here, so no body is read.
				if ((response.Content.Headers.ContentLength ?? 0) > 0) {
					contentString = await response.Content.ReadAsStringAsync();
				}
				
				// For example, a 404 with body "gone" gives "Failed to delete Experience: gone".
				// An empty body with no transport error gives the plain message.
				if ((int) response.StatusCode != 200) {
					if (string.IsNullOrEmpty(contentString) && string.IsNullOrEmpty(error)) {
						error = "Failed to delete Experience";
					}
					else {
						error = "Failed to delete Experience: " + contentString;
					}
				}
			}
			
			return error;
		}
		
		/// <summary>
		/// Non-200 errors take the form "(Status) body", for example "(NotFound) ...". With readID
		/// set, a successful reply can also set ServerID.
		/// </summary>
		private async Task<(T, string)> GetXMLAsync<T>(string requestUri, bool readID = false) {

			if (!_isEnabled) { return (default(T), "not enabled"); }

			HttpResponseMessage response = null;
			string error = string.Empty;
			T content = default(T);

			try {
				response = await _client.GetAsync(requestUri);
				if ((int) response.StatusCode == 200) {
					content = await response.Content.ReadAsXMLAsync<T>();
					if (readID) {
						TryReadCacheIDFromResponse(response);
					}
				} 
				else {
					string statusCode = string.Format("({0}) ", response.StatusCode);
					string result = await response.Content.ReadAsStringAsync();
					error = statusCode + result;
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(requestUri, response, ex);
			}

			return (content, error);
		}

		/// <summary>
		/// Same as the overload above, but cancellable. A non-200 error is the bare body, or "Web
		/// Service call failed (Status)" when the body is empty.
		/// </summary>
		private async Task<(T, string)> GetXMLAsync<T>(string requestUri, CancellationToken cancellationToken, bool readID = false) {

			if (!_isEnabled) { return (default(T), "not enabled"); }

			HttpResponseMessage response = null;
			string error = string.Empty;
			T content = default(T);

			try {
				response = await _client.GetAsync(requestUri, cancellationToken);
				if ((int) response.StatusCode == 200) {
					content = await response.Content.ReadAsXMLAsync<T>().WithCancellation(cancellationToken);
					
                    if (readID) {
						TryReadCacheIDFromResponse(response);
					}
				}
				else {
					error = await response.Content.ReadAsStringAsync().WithCancellation(cancellationToken);
					if (string.IsNullOrEmpty(error)) {
						error = string.Format("Web Service call failed ({0})", response.StatusCode);
					}
				}
			}
			catch (Exception ex) {
				error = ErrorHandler(requestUri, response, ex);
			}

			return (content, error);
		}

		/// <summary>
		/// Returns the raw response for the caller to interpret. The response is null, with
		/// ErrorHandler's text, only when the post threw.
		/// </summary>
		private async Task<(HttpResponseMessage, string)> PostTextAsync(string uri, string contentText) {
			HttpResponseMessage response = null;
			string error = string.Empty;

			try {
				var content = new StringContent(contentText, Encoding.UTF8, CONTENT_TYPE_URLENCODED);
				response = await _client.PostAsync(uri, content);
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return (response, error);
		}

		/// <summary>
		/// Same as the overload above, with cancellation passed to the post; a cancelled call comes
		/// back as null with the cancellation message.
		/// </summary>
		private async Task<(HttpResponseMessage, string)> PostTextAsync(string uri, string contentText, CancellationToken cancellationToken) {
			HttpResponseMessage response = null;
			string error = string.Empty;

			try {
				var content = new StringContent(contentText, Encoding.UTF8, CONTENT_TYPE_URLENCODED);
				response = await _client.PostAsync(uri, content, cancellationToken);
			}
			catch (Exception ex) {
				error = ErrorHandler(uri, response, ex);
			}

			return (response, error);
		}

		/// <summary>
		/// Streams a GET body into fileName, which is created or truncated. Returns true only when
		/// the whole declared length was written, and a failure that throws deletes the partial
		/// file.
		/// </summary>
		private async Task<bool> DownloadToFileAsync(string requestUri, string fileName, IProgress<float> progress, CancellationToken cancellationToken, HttpClient client = null) {
			HttpResponseMessage response = null;
			bool success = false;
			string error = string.Empty;

			try {
				// have to use ResponseHeadersRead since reading the stream doesn't work when downloading large files
				response = await (client ?? _client).GetAsync(requestUri, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
				long contentLength = response.Content.Headers.ContentLength ?? -1;
				if ((int) response.StatusCode == 200 && contentLength > 0) {
					progress?.Report(0);

					using (Stream stream = await response.Content.ReadAsStreamAsync())
					using (FileStream write = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None)) {
						// Below 256 KiB, or when nobody watches progress, a single CopyToAsync
						// does the work. Success is then assumed once it returns without throwing.
						if (progress == null || contentLength < SMALL_FILE_SIZE) {
							await stream.CopyToAsync(write, cancellationToken);
							success = true;
						}
						else {
							// For example, a 10 MB body uses 512 KiB chunks and a 1 MB body uses
							// 256 KiB chunks.
							int bufferSize = contentLength > LARGE_BUFFER_THRESHOLD ? BUFFER_SIZE_LARGE : BUFFER_SIZE; // let contentLength rule here
							byte[] first = new byte[bufferSize];
							byte[] second = new byte[bufferSize];
							long tally = 0;
							Task writeHandle = null;
							float next = 0.01f;

							// Double buffering: the next read fills one buffer while the previous
							// write, from the other buffer, may still be running. A buffer is
							// never refilled before its pending write has completed.
							while (true) {
								var count = await stream.ReadAsync(first, 0, bufferSize, cancellationToken);

								if (count <= 0) {
									if (writeHandle != null && !writeHandle.IsCompleted) {
										await writeHandle.ConfigureAwait(false);
									}
									// Anything other than an exact match with Content-Length, such
									// as a body cut short, counts as failure even though the file
									// was written.
									success = (tally == contentLength);
									break;
								}

                                // The previous write used the buffer that is now named second. It
                                // must finish before this write starts, because FileStream allows
                                // only one pending write.
                                if (writeHandle != null && !writeHandle.IsCompleted) {
									await writeHandle.ConfigureAwait(false);
								}
								writeHandle = write.WriteAsync(first, 0, count, cancellationToken);

								tally += count;
								// Reports are throttled to steps of about 1%. For a
								// 100,000,000-byte body read in 524,288-byte chunks, two reads
								// give 0.0105, which exceeds 0.01 and is reported; next becomes
								// 0.0205, which is passed after the fourth read.
								if (progress != null) {
									float value = (float)tally/(float)contentLength;
									if (value > next) {
										progress.Report(value);
										next = value + 0.01f;
									}
								}

								// Swapping makes the next read fill the buffer whose write was
								// awaited above, while the buffer just handed to WriteAsync stays
								// untouched.
								var swap = second;
								second = first;
								first = swap;
							}
						}
					}
				}
				else {
					Debug.LogWarning(string.Format("[WebServer] Failed to download file: {0}", response.StatusCode));
					// The error text is kept only locally; the caller sees false.
					if (contentLength > 0) {
						error = await response.Content.ReadAsStringAsync();
					}
					else {
						error = "failed to download file";
					}
				}
			}
			catch (Exception ex) {
				// The using blocks have already closed the file when control reaches here, so the
				// partial file can be deleted.
				ErrorHandler(requestUri, response, ex);
				if (File.Exists(fileName)) {
					File.Delete(fileName);
				}
			}
			finally {
				// Reported on every path, failures included, so progress displays always reach the
				// end.
				if (progress != null) {
					progress.Report(1);	
				}
			}

			return success;
		}

		/// <summary>
		/// Posts an experience file and always returns a SaveExperienceResponse, except when
		/// disabled, where it returns null. Its error is chosen by the reply status below, and a
		/// 200 sets experienceName.
		/// </summary>
		private async Task<SaveExperienceResponse> ExportExperienceFileAsync(string expType, String fileName, Guid modelId, byte[] data, bool? shouldOverwrite, string nameOverride, Guid? idOverride) {
			if (!_isEnabled) { return null; }

			string uri = "Experiences";
			SaveExperienceResponse saveResponse = null;
			HttpResponseMessage response = null;
            HttpStatusCode returnCode = HttpStatusCode.ServiceUnavailable;

			try {
				MultipartFormDataContent content = new MultipartFormDataContent();
				content.Add(new StringContent(nameOverride), "Name");
				content.Add(new StringContent(expType), "Type");
				content.Add(new StringContent(modelId.ToString()), "Models");
				// A null overwrite or null ID leaves that form field out entirely.
				if (shouldOverwrite != null) {
					content.Add(new StringContent(shouldOverwrite.Value.ToString()), "Overwrite");	
				}

				if (idOverride != null) {
					content.Add(new StringContent(idOverride.Value.ToString()), "Id");
				}
				content.Add(new ByteArrayContent(data), "file", fileName);
				response = await _client.PostAsync(uri, content);
				returnCode = response.StatusCode;
				var responseString = await response.Content.ReadAsStringAsync();
				// JsonUtility throws on a body that is not JSON. That is caught, but returnCode
				// already holds the status, so the switch below still applies.
				saveResponse = GetSaveExperienceResponseFromJSON(responseString);
				XR.Utility.VerboseDebug.Log($"[WebServer] Export {expType}:[{returnCode}] {responseString}", LogType.Log);
			}
			catch (Exception ex) {
				ErrorHandler(uri, response, ex);
			}

			if (saveResponse == null) {
				saveResponse = new SaveExperienceResponse();
			}
			
			// A missing response leaves returnCode at ServiceUnavailable, so a transport failure
			// reads as a permissions message. A 403 gets a capability message, and every other
			// status gets a generic failure.
			switch (returnCode) {
				case HttpStatusCode.OK: //200
					saveResponse.experienceName = nameOverride;
					break;
				case HttpStatusCode.ServiceUnavailable: // 503
					saveResponse.error = "Error: Unable to Save " + expType + " - Check Permissions";
					break;
				case HttpStatusCode.Forbidden: //403
					saveResponse.error = "Error: you do not have the capability to create new layouts";
					break;
				default:
					saveResponse.error = "Error: " + expType + " Save Failed";
					break;
			}

			return saveResponse;
		}

		/// <summary>
		/// Sends DELETE with a body, which the DeleteAsync helper on HttpClient cannot do. The
		/// relative URI is resolved against the base address explicitly.
		/// </summary>
		private async Task<(HttpResponseMessage, string)> DeleteAsync(string relativeUri, HttpContent content) {
			HttpResponseMessage response = null;
			string error = string.Empty;
			
			try {
				response = await _client.SendAsync(new HttpRequestMessage() {
					Method = HttpMethod.Delete,
					RequestUri = new Uri(_client.BaseAddress, relativeUri),
					Content = content
				});
			}
			catch (Exception ex) {
				error = ErrorHandler(relativeUri, response, ex);
			}

			return (response, error);
		}

		/// <summary>
		/// First ID wins: once ServerID is set, later responses are ignored for this instance.
		/// </summary>
		private void TryReadCacheIDFromResponse(HttpResponseMessage response) {

			if (_serverID != Guid.Empty) {
				return;
			}

			if ((response != null) && (response.Headers != null) && response.Headers.TryGetValues(RESPONSE_STRING_CACHE_ID, out var idcache)) {
                // new Guid throws FormatException on a non-GUID header value; both callers run
                // this inside their try.
                _serverID = new Guid(idcache.First());
            }
		}

		/// <summary>
		/// Maps an exception to a short user message and logs the details. The log gets the full
		/// message chain, while the returned text carries only the top-level message, with newlines
		/// removed.
		/// </summary>
		private string ErrorHandler(string url, HttpResponseMessage response, Exception ex) {

            string error = ex.AllMessages();
			string baseMessage = ex.Message.RemoveNewLine();
			string absoluteUrl, httpMethod, statusCode;

			// The response exists only when the failure came after it arrived. Otherwise the given
			// URL is logged, with "?" for the method and "null" for the status.
			if (response != null) {
				absoluteUrl = response.RequestMessage.RequestUri.AbsoluteUri;
				httpMethod = response.RequestMessage.Method.Method;
				statusCode = response.StatusCode.ToString();
			}
			else {
				absoluteUrl = url;
				httpMethod = "?";
				statusCode = "null";
			}

			// Timeouts surface as TaskCanceledException, which derives from
			// OperationCanceledException, so explicit cancellations and timeouts alike are logged
			// at info level here.
			if (ex is OperationCanceledException) {
				Debug.Log("[WebServer] Cancelled: [" + httpMethod + "] " + absoluteUrl + "  Response [" + statusCode + "]: " + error);
				return "The Web call was cancelled (" + baseMessage + ")";
			}
			
			if (ex is TaskCanceledException) {
				Debug.LogError("[WebServer] Cancelled or timed out: [" + httpMethod + "] " + absoluteUrl + "  Response [" + statusCode + "]: " + error);
				return "The Web call was cancelled or timed out (" + baseMessage + ")";
			}

			// ArgumentException also covers ArgumentNullException, such as a null value passed to
			// StringContent.
			if (ex is ArgumentException) {
				Debug.LogError("[WebServer] Invalid URI or Parameters: [" + httpMethod + "] " + absoluteUrl + "  Response [" + statusCode + "]: " + error);
				return "The Web call was not valid (" + baseMessage + ")";
			}

			if (ex is HttpRequestException) {
				Debug.LogError("[WebServer] Network issue: [" + httpMethod + "] " + absoluteUrl + "  Response [" + statusCode + "]: " + error);
				return "A network issue was detected (" + baseMessage + ")";
			}

			Debug.LogError("[WebServer] Exception: [" + httpMethod + "] " + absoluteUrl + "  Response [" + statusCode + "]: " + error);
			return "An exception was detected (" + baseMessage + ")";
		}

		/// <summary>
		/// Parses the experience save reply with Unity's JsonUtility, which throws on input that is
		/// not JSON.
		/// </summary>
		private SaveExperienceResponse GetSaveExperienceResponseFromJSON(string original) {
			return JsonUtility.FromJson<SaveExperienceResponse>(original);
		}

		/// <summary>
		/// Parses the media upload reply. Its files array holds the assigned file IDs, which
		/// ExportNonProcMediaAsync reads.
		/// </summary>
		private UploadNonProcMediaResponse GetUploadNonProcMediaResponseFromJSON(string original) {
			return JsonUtility.FromJson<UploadNonProcMediaResponse>(original);
		}
    }
}
