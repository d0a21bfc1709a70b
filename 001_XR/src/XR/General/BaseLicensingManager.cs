using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using XR.External;
using XR.ManageCache;
using XR.Utility;

namespace XR.General
{
    /// <summary>
    /// Start casts this component to LicensingManager and stores it as the static Instance, so the
    /// concrete subclass must be LicensingManager. Subclasses can override GetFeatures,
    /// GetStandardisedFeature and the virtual Is...Available properties to change how feature names
    /// are mapped and judged.
    /// </summary>
    public abstract class BaseLicensingManager : MonoBehaviour
    {
        /// <summary>
        /// Server-side feature identifiers: GetFeatures sends them as the requested feature,
        /// AvailableFeatureBool looks them up as keys of _availableUserFeatures, and
        /// ValidateFeatureLicense matches them against the feature field of a decoded license.
        /// </summary>
        protected const string Feature_Visualization = "XR_Visualization";
        protected const string Feature_FactoryLayout = "XR_FactoryLayout";
        protected const string Feature_DesignReview = "XR_DesignReview";
        protected const string Feature_GuidesAuthor = "XR_GuidesAuth";
        protected const string Feature_GuidesOperator = "XR_GuidesOp";
        protected const string Feature_TimeAndMotion = "XR_TimeAndMotion";
        protected const string Feature_VisualDigitalTwin = "XR_VDT";
        protected const string Feature_Cintoo = "XR_CIN";

        /// <summary>
        /// Names of entries in the server's client functionality list; DetermineClientFunctionality
        /// reads each through BoolValue, and a name that is absent counts as false.
        /// </summary>
        private const string Create_Session_Support = "CreateSession";
        private const string Join_Session_Support = "JoinSession";
        private const string Comments_Support = "UploadComments";
        private const string Checklists_Support = "UseChecklists";
        private const string Panoramic_Viewer_Support = "Use360Viewer";
        private const string Licensing_Mode = "LicensingMode";
        private const string User_Based_Licensing = "UserBasedLicensing";
        private const string Can_Retain_Licenses = "CanRetainUserBasedLicenses";
        /// <summary>
        /// Suffixes of PlayerPrefs keys; CreateClientPrefString prefixes them with the server cache
        /// ID so each server cache keeps its own offline licensing records.
        /// </summary>
        private const string Previous_TVP_Licensing_Version = "TVPLicenseVersion";
        private const string Offline_Licensing_User_Email = "OfflineLicensingUser";
        private const string Offline_Licensing_Features = "OfflineLicensingFeatures";
        private const string Offline_Licensing_Expiry = "OfflineLicensingExpiry";
        /// <summary>
        /// File name of the machine license, combined with a server cache's persistent data path by
        /// UseServerCache and IsCacheOfflineCapableAsync.
        /// </summary>
        private const string Machine_Licensing_File = "Northwind.dat";

        /// <summary>
        /// Set by DetermineClientFunctionality: PreLicenseFeatureUpdate by default,
        /// LicenseFeatureUpdate when LicensingMode reports version 2021 or 2021Q3, and
        /// FlexibleLicensing whenever UserBasedLicensing is available. The value decides which
        /// feature names are requested and which license file each feature uses.
        /// </summary>
        public enum LicensingVersion
        {
            PreLicenseFeatureUpdate,
            LicenseFeatureUpdate,
            FlexibleLicensing
        }

        /// <summary>
        /// Keyed by Functionality.Name; filled in RequestClientFunctionalityAsync, where a
        /// duplicate name makes Dictionary.Add throw and the exception lands in that method's catch
        /// block.
        /// </summary>
        private readonly Dictionary<string, Functionality> _clientFunctionality = new Dictionary<string, Functionality>();
        /// <summary>
        /// Keyed by Feature.Id; only key presence is read, by AvailableFeatureBool.
        /// </summary>
        private readonly Dictionary<string, Feature> _availableUserFeatures = new Dictionary<string, Feature>();
        /// <summary>
        /// These four start true so that collaboration, comments, checklists and the panoramic
        /// viewer stay enabled until DetermineClientFunctionality has run and rewritten them.
        /// </summary>
        private bool _collaborationLicense = true;
        private bool _commentsLicense = true;
        private bool _checklistsLicense = true;
        private bool _panoramicViewerLicense = true;
        /// <summary>
        /// One entry per feature type currently checked out online: Item1 is the checkout ID (first
        /// license field), Item2 the check-in key and Item3 the licensed feature name. The
        /// heartbeat sends Item1, check-in sends Item1 and Item2, and MonitorTakeLicensesOffline
        /// writes Item3 into the offline features pref.
        /// </summary>
        private readonly Dictionary<EFeatureType, Tuple<string, string, string>> _checkedOutLicenses = new Dictionary<EFeatureType, Tuple<string, string, string>>();

        /// <summary>
        /// Assigned in Start, so Instance is null before the component has started.
        /// </summary>
        private static LicensingManager _instance;

        public static LicensingManager Instance { get { return _instance; } }

        /// <summary>
        /// Raised by GetAvailableUserFeaturesAsync after _availableUserFeatures has been refilled;
        /// a cancelled request does not raise it.
        /// </summary>
        public event Action AvailableLicenseFeaturesEvaluated;
        
        /// <summary>
        /// _id is the machine ID read in Start and compared with the machine field of every
        /// license; _feature and _alternateFeature are the request parameters that
        /// RequestFeatureLicenseAsync reads, so they must be set just before it runs.
        /// </summary>
        private string _id, _feature, _alternateFeature;
        /// <summary>
        /// _licenseFile is the machine license path set by UseServerCache; _featureFile is the one
        /// path shared by the validate, request, retain and return methods, and each caller sets it
        /// before starting them.
        /// </summary>
        private string _licenseFile, _featureFile;
        private CancellationTokenSource _checkValidTVPCancellationTokenSource;
        private CancellationTokenSource _requestLicenseCancellationTokenSource;
        private CancellationTokenSource _clientFunctionalityCancellationTokenSource;
        /// <summary>
        /// Set when the functionality endpoint answered 404 with no results; it forces
        /// UserBasedLicensing and RetainLicensesPossible to report false.
        /// </summary>
        private bool _functionalityEndpointFailure;
        private bool _userBasedLicensing;
        private bool _retainLicensesPossible;
        private bool _guidesAuthorLicense;
        private bool _guidesOperatorLicense;
        private bool _cintooLicense;
        private bool _timeAndMotionLicense;
        private LicensingVersion _licensingVersion;
                
        /// <summary>
        /// The first six ';' fields of a decoded feature license in order;
        /// GetLicenseFileContentsAsync fills it and MonitorConvertOfflineLicensesToOnline,
        /// CheckInAllOfflineLicenses and MonitorExtendOfflineLicenses read checkoutID and
        /// checkinKey from it.
        /// </summary>
        private readonly struct LicenseContents
        {
            public readonly string checkoutID;
            public readonly string userID;
            public readonly string feature;
            public readonly string machineID;
            public readonly string expireDate;
            public readonly string checkinKey;
            
            public LicenseContents(
                string checkoutID, 
                string userID, 
                string feature, 
                string machineID, 
                string expireDate, 
                string checkinKey)
            {
                this.checkoutID = checkoutID;
                this.userID = userID;
                this.feature = feature; 
                this.machineID = machineID;
                this.expireDate = expireDate;
                this.checkinKey = checkinKey;
            }
            
            /// <summary>
            /// Builds a new all-empty value on each access; returned when a license file is
            /// missing, cannot be decoded or has fewer than six fields.
            /// </summary>
            public static LicenseContents Empty => new LicenseContents(
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty,
                string.Empty);
        }
                                
        /// <summary>
        /// Licensing version recorded in PlayerPrefs for the current server cache; used when
        /// working offline, where the server cannot be asked, to decide whether retained feature
        /// licenses apply.
        /// </summary>
        public LicensingVersion PreviousLicensingVersion { 
            get { 
                return _previousLicensingVersion;
            } 
        }
        
        /// <summary>
        /// Written by ValidateAsync, ValidateFeatureLicense and the offline readers, then turned
        /// into user text by LicenseErrorCodeToErrorString.
        /// </summary>
        private LicenseError errorCode;
        private LicensingVersion _previousLicensingVersion; 
        /// <summary>
        /// Both set by CheckOfflinePrefsValid: Found when an offline user is recorded, Match when
        /// that user is also the one signed in.
        /// </summary>
        private bool _offlinePlayerPrefsMatch;
        private bool _offlinePlayerPrefsFound;
        /// <summary>
        /// Polled every 100 ms by CheckFeatureLicenseAsync to learn when the CheckFeatureLicense
        /// coroutine is done.
        /// </summary>
        private bool _isCheckingFeatureLicense;
        private bool _licensesTakenOffline;
        private DateTime _offlineLicensingExpiry;

        private CancellationTokenSource _userFeaturesCancellationTokenSource;

        /// <summary>
        /// Guards UpdateOfflineLicenseFeatureStatus against running twice at once.
        /// </summary>
        private bool _refreshingOfflineLicenseFeatureStatus;
        /// <summary>
        /// While true, RequestFeatureLicenseAsync validates the fetched license as an offline one,
        /// so it is not added to _checkedOutLicenses and the heartbeat leaves it alone.
        /// </summary>
        private bool _reacquiringMissingLicense;
        /// <summary>
        /// Set by UpdateOfflineLicenseFeatureStatus when a GuidesOperator offline file exists,
        /// whether or not it validates.
        /// </summary>
        private bool _offlineGuidesLicenseFound;
        
        /// <summary>
        /// Set through SetCacheLinking, or fetched lazily from
        /// Managers.Get&lt;FileCacheManager&gt;() by the methods that need a cache.
        /// </summary>
        private BaseFileCacheManager _fileCacheManager;

        public string ID { get { return _id; } }
        public bool IsValid { get; private set; }
        public bool IsChecking { get; private set; }
        public bool HasInitialised { get; private set; }
        /// <summary>
        /// True while either background refresh is running; callers can poll it before reading the
        /// permission flags.
        /// </summary>
        public bool IsProcessing => IsProcessingClientFunctionalities || IsProcessingAvailableUserFeatures;
        public bool IsProcessingClientFunctionalities { get; private set; }
        public bool IsProcessingAvailableUserFeatures { get; private set; }
        public string Error { get; private set; }
        public bool CollaborationLicense { get { return _collaborationLicense; } }
        public bool CommentsLicense { get { return _commentsLicense; } }
        public bool ChecklistsLicense { get { return _checklistsLicense; } }
        public bool PanoramicViewerLicense { get { return _panoramicViewerLicense; } }

        /// <summary>
        /// When the server did not report the panoramic viewer entry at all, the user's preference
        /// decides; once the entry exists, the license flag decides regardless of the preference.
        /// </summary>
        public bool PanoramicFunctionalityAvailability {
            get
            {
                if (!_clientFunctionality.ContainsKey(Panoramic_Viewer_Support))
                    return PreferenceManager.Instance.PanoramicImagesEnabled;
                return PanoramicViewerLicense;
            }
        }

        /// <summary>
        /// Both properties read false after a 404 from the functionality endpoint, even if the raw
        /// fields were set earlier.
        /// </summary>
        public bool UserBasedLicensing { get { return !_functionalityEndpointFailure && _userBasedLicensing; } }
        public bool RetainLicensesPossible { get { return !_functionalityEndpointFailure && _retainLicensesPossible; } }
        /// <summary>
        /// Without user-based licensing every feature counts as available; with it, the feature
        /// name must be among the user's available features. Both layout properties check
        /// Feature_FactoryLayout.
        /// </summary>
        public virtual bool IsVisualizationAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_Visualization); } }
        public virtual bool IsLayoutAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_FactoryLayout); } }
        public virtual bool IsFactoryLayoutAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_FactoryLayout); } }
        public virtual bool IsDesignReviewAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_DesignReview); } }
        public virtual bool IsGuidesAuthorAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_GuidesAuthor); } }
        public virtual bool IsGuidesOperatorAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_GuidesOperator); } }
        public bool IsCintooAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_Cintoo); } }
        public bool IsTimeAndMotionAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_TimeAndMotion); } }
        public bool IsVisualDigitalTwinAvailable { get { return !UserBasedLicensing || AvailableFeatureBool(Feature_VisualDigitalTwin); } }


        /// <summary>
        /// These flags are set by GetGuidesLicenses, GetTimeAndMotionLicense and the similar
        /// coroutine below it, not by the availability list above.
        /// </summary>
        public bool IsGuidesLicense { get { return _guidesAuthorLicense || _guidesOperatorLicense; } }
        public bool GuidesAuthorLicense { get { return _guidesAuthorLicense; } }
        public bool GuidesOperatorLicense { get { return _guidesOperatorLicense; } }
        public virtual string GuidesAuthorLicenseString { get { return Feature_GuidesAuthor; } }
        public virtual string GuidesOperatorLicenseString { get { return Feature_GuidesOperator; } }
        public bool IsCintooLicense { get { return _cintooLicense; } }
        public string CintooLicenseString { get { return Feature_Cintoo; } }
        public bool IsTimeAndMotionLicense { get { return _timeAndMotionLicense; } }

        /// <summary>
        /// Read-only views of the offline licensing state; the list properties return the live
        /// lists, and UpdateOfflineLicenseFeatureStatus replaces them with new instances, so a list
        /// fetched earlier keeps its old contents.
        /// </summary>
        public bool OfflinePlayerPrefsMatch { get { return _offlinePlayerPrefsMatch; } }
        public bool OfflinePlayerPrefsFound { get { return _offlinePlayerPrefsFound; } }
        public bool IsWorkingOffline { get { return _isWorkingOffline; } }
        public bool LicensesTakenOffline { get {return _licensesTakenOffline; } }
        public string OfflineLicensingTVP { get { return _licensesTakenOfflineFromTVP; } }
        public string OfflineLicensingUser { get { return _licensesTakenOfflineByUser; } }
        public bool RefreshingOfflineLicenseFeatureStatus {get { return _refreshingOfflineLicenseFeatureStatus; } }
        public List<EFeatureType> AllOfflineLicenseFeatures { get { return _allOfflineLicenseFeatures;  } }
        public List<EFeatureType> ValidOfflineLicenseFeatures { get { return _validOfflineFeatureTypes; } }
        public List<EFeatureType> ExpiredOfflineLicenseFeatures { get { return _expiredOfflineFeatureTypes; } }
        public List<Tuple<EFeatureType, string>> MissingOfflineLicenseFeatures { get { return _missingOfflineFeatureTypes;  } }
        public bool OfflineGuidesLicensesFound { get { return _offlineGuidesLicenseFound;  } }
        public DateTime MissingOfflineLicensesExpiryDate { get { return _offlineLicensingExpiry; } }
        
        /// <summary>
        /// Starts true, so CheckFeatureLicense takes the offline branch until
        /// SetWorkOfflineStatus(false) or CheckInAllOfflineLicenses clears it.
        /// </summary>
        private bool _isWorkingOffline = true;
        private string _licensesTakenOfflineFromTVP = "";
        private string _licensesTakenOfflineByUser = "";
        /// <summary>
        /// Comma-separated "FeatureType:licensedFeature" pairs, as written by
        /// MonitorTakeLicensesOffline, e.g.
        /// "FactoryLayout:XR_FactoryLayout,GuidesOperator:XR_GuidesOp".
        /// </summary>
        private string _offlineFeatureTypes = "";
        private List<EFeatureType> _allOfflineLicenseFeatures = new List<EFeatureType>();
        private List<EFeatureType> _validOfflineFeatureTypes = new List<EFeatureType>();
        private List<EFeatureType> _expiredOfflineFeatureTypes = new List<EFeatureType>();
        private List<Tuple<EFeatureType, string>> _missingOfflineFeatureTypes = new List<Tuple<EFeatureType, string>>();
        /// <summary>
        /// The numeric value of each code is sent to the server by ValidateAsync through
        /// LicenseErrorAsync, so the order of members matters.
        /// </summary>
        private enum LicenseError
        {
            None,
            DateExpired,
            FutureDate,
            BadID,
            BadFile,
            NoFile
        }

        /// <summary>
        /// Maps a feature type to the server feature name; the base version leaves the alternative
        /// name empty, ProductBuild is requested as the guides operator feature, and unmapped types
        /// such as Unsupported yield empty strings.
        /// </summary>
        protected virtual void GetFeatures(EFeatureType featureType, out string featureName, out string alternativeFeatureName)
        {
            featureName = string.Empty;
            alternativeFeatureName = string.Empty;
            switch (featureType)
            {
                case EFeatureType.ProductBuild:
                    featureName = Feature_GuidesOperator;
                    break; 
                case EFeatureType.Visualization:
                    featureName = Feature_Visualization;
                    break;
                case EFeatureType.ProductionLayout:
                case EFeatureType.FactoryLayout:
                    featureName = Feature_FactoryLayout;
                    break;
                case EFeatureType.DesignReview:
                    featureName = Feature_DesignReview;
                    break;
                case EFeatureType.GuidesAuthor:
                    featureName = Feature_GuidesAuthor;
                    break;
                case EFeatureType.GuidesOperator:
                    featureName = Feature_GuidesOperator;
                    break;
                case EFeatureType.VisualDigitalTwin:
                    featureName = Feature_VisualDigitalTwin;
                    break;
                case EFeatureType.Cintoo:
                    featureName = Feature_Cintoo;
                    break;
                case EFeatureType.TimeAndMotion:
                    featureName = Feature_TimeAndMotion;
                    break;
            }
        }
        
        /// <summary>
        /// Fire-and-forget check of the TVP service; callers poll IsChecking and then read IsValid
        /// and Error. A call made while a check is running is ignored.
        /// </summary>
        public void StartTVPValidateRequest()
        {
            if (IsChecking) {
                return;
            }

            IsValid = false;
            IsChecking = true;
            _checkValidTVPCancellationTokenSource = new CancellationTokenSource();
            // Runs the web request on the thread pool; the token source is kept in a field so
            // AbortValidateTVP can cancel it.
            _ = Task.Run(async () =>
            {
                await CheckValidTVPAsync(_checkValidTVPCancellationTokenSource.Token);
            });
        }
        
        /// <summary>
        /// Each call replaces the token source, so Abort cancels only the most recent request.
        /// Callers poll IsChecking, then read IsValid and Error.
        /// </summary>
        public void StartLicenseRequest()
        {
            IsValid = false;
            IsChecking = true;
            _requestLicenseCancellationTokenSource = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                await RequestLicenseAsync(_requestLicenseCancellationTokenSource.Token);
            });
        }

        /// <summary>
        /// Coroutine that leaves its result in IsValid and Error. Online it may first accept a
        /// retained offline license, otherwise it checks out or requests the feature license from
        /// the server; offline it relies on the licensing version stored with the cache.
        /// </summary>
        public System.Collections.IEnumerator CheckFeatureLicense(EFeatureType feature)
        {
            string offlineLicenseFile;
            _isCheckingFeatureLicense = true;
            // IsValid starts true, so branches that end without a check, such as an unmapped
            // feature in PreLicenseFeatureUpdate mode, report the feature as valid.
            IsValid = true;
            Error = string.Empty;
            _alternateFeature = string.Empty;
            _feature = string.Empty;

            if (!_isWorkingOffline)
            {
                if (_licensingVersion == LicensingVersion.LicenseFeatureUpdate ||
                    _licensingVersion == LicensingVersion.FlexibleLicensing)
                {
                    System.Threading.Tasks.Task validateTask;
                    // Under flexible licensing, when the retained offline licenses belong to the
                    // signed-in user, the retained file is validated first and a valid one ends
                    // the check without a server checkout.
                    if (_licensingVersion == LicensingVersion.FlexibleLicensing && _offlinePlayerPrefsMatch)
                    {
                        offlineLicenseFile = GetFeatureLicenseFileByFeatureType(feature, true);
                        _featureFile = offlineLicenseFile;
                        IsValid = false;
                        IsChecking = true;
                        validateTask = Task.Run(() => { return ValidateOfflineLicenseAsync(); });
                        // WaitUntil re-evaluates once per frame; the task reports only through the
                        // shared fields, so they are read after completion.
                        yield return new WaitUntil(() => validateTask.IsCompleted);
                        if (IsValid)
                            yield break;
                    }

                    // Writes the request names straight into the fields RequestFeatureLicenseAsync
                    // reads.
                    GetFeatures(feature, out _feature, out _alternateFeature);
                }
                else if (_licensingVersion == LicensingVersion.PreLicenseFeatureUpdate)
                {
                    // Older servers use fixed feature names; feature types not listed here end the
                    // coroutine with IsValid still true.
                    switch (feature)
                    {
                        case EFeatureType.ProductBuild:
                            _feature = "ProductionBuildExp";
                            break;
                        case EFeatureType.ProductionLayout:
                        case EFeatureType.FactoryLayout:
                        case EFeatureType.DesignReview:
                            _feature = "ProductionLayoutExp";
                            break;
                        default:
                            IsChecking = false;
                            yield break;
                    }
                }

                // Online file path for the current licensing version; RequestFeatureLicenseAsync
                // writes the server's license there before validating it.
                _featureFile = GetFeatureLicenseFileByFeatureType(feature);
                IsValid = false;
                IsChecking = true;
                // RequestFeatureLicenseAsync clears IsChecking in its finally block, so a failed
                // request still finishes the wait.
                Task requestTask = Task.Run(() => { return RequestFeatureLicenseAsync(); });
                yield return new WaitUntil(() => requestTask.IsCompleted);
            }
            else
            {
                // With no stored version the default is PreLicenseFeatureUpdate; Enum.Parse throws
                // on stored text that is not a LicensingVersion name.
                _previousLicensingVersion = LicensingVersion.PreLicenseFeatureUpdate;
                string prefPreviousVersion = CreateClientPrefString(Previous_TVP_Licensing_Version);
                if (PlayerPrefs.HasKey(prefPreviousVersion))
                    _previousLicensingVersion = (LicensingVersion)Enum.Parse(typeof(LicensingVersion), PlayerPrefs.GetString(prefPreviousVersion));
                // Only flexible licensing has retained per-feature files to check offline.
                if (_previousLicensingVersion == LicensingVersion.FlexibleLicensing)
                {
                    Task validationTask = Task.Run(() => { return ValidateOfflineFeatureAsync(feature); });
                    yield return new WaitUntil(() => validationTask.IsCompleted);
                }
                else
                {
                    // Without retained licenses only Visualization is allowed offline; any other
                    // feature is refused with a message.
                    if (feature != EFeatureType.Visualization)
                    {
                        IsValid = false;
                        Error = "This feature is not supported in offline mode";
                    }
                    IsChecking = false;
                }
            }

            _isCheckingFeatureLicense = false;
        }

        /// <summary>
        /// StartCoroutine must be called from Unity's main thread, so this method must be too; it
        /// then polls the flag every 100 ms on the thread pool until the coroutine clears it.
        /// </summary>
        public async Task CheckFeatureLicenseAsync(EFeatureType feature)
        {
            _isCheckingFeatureLicense = true;
            
            StartCoroutine(CheckFeatureLicense(feature));

            await Task.Run(async () =>
            {
                while (_isCheckingFeatureLicense)
                    await Task.Delay(100);
            });
        }

        /// <summary>
        /// Maps an experience to its first feature type and checks it; for Layout a failed check
        /// falls back to FactoryLayout and then DesignReview, and IsValid reflects the last check
        /// made. Unmapped experiences end with IsValid true.
        /// </summary>
        public System.Collections.IEnumerator CheckFeatureLicenseByExperience(EMainExperienceType experienceType)
        {
            IsValid = true;
            Error = "";

            EFeatureType featureType;
            switch (experienceType)
            {
                case EMainExperienceType.Visualization:
                    featureType = EFeatureType.Visualization;
                    break;
                case EMainExperienceType.Snapshots:
                    featureType = EFeatureType.ProductBuild;
                    break;
                case EMainExperienceType.Layout:
                    featureType = EFeatureType.ProductionLayout;
                    break;
                default:
                    yield break;
            }

            // Yielding an IEnumerator in a Unity coroutine runs the nested coroutine to completion
            // before continuing, so IsValid below is its result.
            yield return CheckFeatureLicense(featureType);

            if (IsValid) yield break;
            if (experienceType == EMainExperienceType.Layout)
            {
                yield return CheckFeatureLicense(EFeatureType.FactoryLayout);
                if (!IsValid)
                {
                    yield return CheckFeatureLicense(EFeatureType.DesignReview);
                }
            }
        }
        
        /// <summary>
        /// Older licensing grants both guides roles. Otherwise an author license is checked first
        /// and, if valid, the operator flag is left as it was; only when the author check fails is
        /// the operator license checked.
        /// </summary>
        public System.Collections.IEnumerator GetGuidesLicenses()
        {
            if (_licensingVersion == LicensingVersion.PreLicenseFeatureUpdate)
            {
                _guidesAuthorLicense = true;
                _guidesOperatorLicense = true;
                yield break;
            }

            yield return CheckFeatureLicense(EFeatureType.GuidesAuthor);

            if (IsValid)
            {
                _guidesAuthorLicense = true;
                // Error is cleared because a missing guides license is reported through the flags,
                // not as an error message.
                Error = "";
                yield break;
            }
            _guidesAuthorLicense = false;
            yield return CheckFeatureLicense(EFeatureType.GuidesOperator);
            if (IsValid)
            {
                _guidesOperatorLicense = true;
            }
            else
            {
                _guidesOperatorLicense = false;
            }
            Error = "";
        }
        
        /// <summary>
        /// Same pattern as GetTimeAndMotionLicense: older licensing grants the feature, otherwise
        /// one CheckFeatureLicense call decides the flag and any Error it set is left in place.
        /// </summary>
        public System.Collections.IEnumerator GetCintooLicense()
        {
            if (_licensingVersion == LicensingVersion.PreLicenseFeatureUpdate)
            {
                _cintooLicense = true;
                yield break;
            }

            yield return CheckFeatureLicense(EFeatureType.Cintoo);

            if (IsValid)
            {
                _cintooLicense = true;
            }
            else
            {
                _cintooLicense = false;
            }
        }

        /// <summary>
        /// Older licensing grants the feature outright; otherwise the flag copies the IsValid
        /// result of a single CheckFeatureLicense call.
        /// </summary>
        public System.Collections.IEnumerator GetTimeAndMotionLicense()
        {
            if (_licensingVersion == LicensingVersion.PreLicenseFeatureUpdate)
            {
                _timeAndMotionLicense = true;
                yield break;
            }
            
            yield return CheckFeatureLicense(EFeatureType.TimeAndMotion);
            
            _timeAndMotionLicense = IsValid;
        }
        
        /// <summary>
        /// Fire-and-forget refresh of the functionality list; a call while one is running is
        /// ignored, and IsProcessingClientFunctionalities drops to false once
        /// DetermineClientFunctionality has run.
        /// </summary>
        public void RefreshClientFunctionality()
        {
            if (IsProcessingClientFunctionalities) {
                return;
            }

            IsProcessingClientFunctionalities = true;
            _clientFunctionalityCancellationTokenSource = new CancellationTokenSource();
            _ = Task.Run(async () =>
            {
                await RequestClientFunctionalityAsync(_clientFunctionalityCancellationTokenSource.Token);
            });
        }
        
        /// <summary>
        /// Cancels the pending machine license request and sets a message; the request's own catch
        /// and finally blocks still run when it observes the cancellation.
        /// </summary>
        public void Abort()
        {
            _requestLicenseCancellationTokenSource?.Cancel();
            Error = "Failed to obtain license. Please try again later.";
        }

        /// <summary>
        /// Cancels the pending TVP check and sets a message for the user.
        /// </summary>
        public void AbortValidateTVP()
        {
            _checkValidTVPCancellationTokenSource?.Cancel();
            Error = "Failed to locate a TVP service at the provided URL. Please validate the provided URL and try again.";
        }

        /// <summary>
        /// Validates a machine license file from disk; with no argument it uses _licenseFile.
        /// IsValid is reset first and only ValidateAsync can set it back to true; each failure
        /// message is written only if no earlier Error exists.
        /// </summary>
        private async Task ValidateMachineLicense(string licenseFile = "")
        {
            IsValid = false;
            string fileName = _licenseFile;
            if (licenseFile != "")
                fileName = licenseFile;
            if (File.Exists(fileName))
            {
                using (FileStream fs = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    // The file must be read in one ReadAsync call; a short read is reported as
                    // unreadable rather than retried, and an empty file is reported as invalid.
                    int count = (int)fs.Length;
                    if (count > 0)
                    {
                        byte[] data = new byte[count];
                        if (await fs.ReadAsync(data, 0, count) == count) {
                            // The token comes from a fresh source that nothing cancels, so this
                            // validation cannot be aborted.
                            await ValidateAsync(data, new CancellationTokenSource().Token, true);
                        } else if (string.IsNullOrEmpty(Error)) {
                            Error = "The license file cannot be read.";
                        }
                    } else if (string.IsNullOrEmpty(Error)) {
                        Error = "The license file is not valid.";
                    }
                }
            } else if (string.IsNullOrEmpty(Error)) {
                Error = "A valid license file could not be obtained.";
            }
        }

        public void ClearError()
        {
            Error = string.Empty;
        }

        [Obsolete]
        public void CheckInAllFeatureLicenses()
        {
            // Blocking variant: each check-in waits synchronously, then both dictionaries are
            // cleared.
            foreach (KeyValuePair<EFeatureType, Tuple<string, string, string>> license in _checkedOutLicenses)
            {
                CheckInFeatureLicense(license.Key, license.Value.Item1, license.Value.Item2);
            }

            _checkedOutLicenses.Clear();
            _availableUserFeatures.Clear();
        }

        public async Task CheckInAllFeatureLicensesAsync()
        {
            // Checks licenses in one at a time, then clears the checkout and availability
            // dictionaries so the heartbeat stops and, under user-based licensing, the
            // Is...Available properties read false until features are refreshed.
            foreach (KeyValuePair<EFeatureType, Tuple<string, string, string>> license in _checkedOutLicenses)
            {
                await CheckInFeatureLicenseAsync(license.Key, license.Value.Item1, license.Value.Item2);
            }

            _checkedOutLicenses.Clear();
            _availableUserFeatures.Clear();
        }

        [Obsolete]
        public void CheckInFeatureLicense(EFeatureType featureType, string featureCheckoutID, string featureCheckinKey, bool offlineLicense=false)
        {         
            // Blocks the calling thread until the server check-in finishes; on Unity's main thread
            // that stalls the frame.
            WebClientManager.Instance.CheckInUserLicenseFeatureFileAsync(featureCheckoutID, featureCheckinKey).Wait();
            RemoveFeatureLicenseFile(GetFeatureLicenseFileByFeatureType(featureType, offlineLicense));
        }
        
        public async Task CheckInFeatureLicenseAsync(EFeatureType featureType, string featureCheckoutID, string featureCheckinKey, bool offlineLicense=false)
        {         
            // If the server call throws, the exception propagates and the local file is kept;
            // otherwise the file for this feature and mode is deleted.
            await WebClientManager.Instance.CheckInUserLicenseFeatureFileAsync(featureCheckoutID, featureCheckinKey);
            RemoveFeatureLicenseFile(GetFeatureLicenseFileByFeatureType(featureType, offlineLicense));
        }

        /// <summary>
        /// Cancels any potential current request to retrieve the users available feautres.
        /// Refer to <see cref="GetAvailableUserFeaturesAsync"/>
        /// </summary>
        public async Task RefreshAvailableUserFeaturesAsync()
        {
            // A cancelled earlier request notices only after its web call returns, through
            // ThrowIfCancellationRequested, so it neither finishes filling the dictionary nor
            // raises the event.
            if (_userFeaturesCancellationTokenSource != null)
            {
                _userFeaturesCancellationTokenSource.Cancel();
                Debug.LogWarning($"{nameof(GetAvailableUserFeaturesAsync)} Cancelled");
            }
            _userFeaturesCancellationTokenSource = new CancellationTokenSource();
            
            await GetAvailableUserFeaturesAsync(_userFeaturesCancellationTokenSource.Token);
        }
        
        [Obsolete("use RefreshAvailableUserFeaturesAsync")]
        public void GetAvailableUserFeatures()
        {
            // Blocks on .Result until the web call finishes; Dictionary.Add throws if the server
            // lists the same feature ID twice.
            _availableUserFeatures.Clear();
            (Feature[] Features, string Error) result = Task.Run(() => WebClientManager.Instance.GetAvailableUserFeaturesAsync()).Result;
            Feature[] features = result.Item1;
            StringBuilder flog = new StringBuilder();
            flog.Append("Access to: ");
            if (features != null)
            {
                for (int i = 0; i < features.Length; i++)
                {
                    // Separator goes after every name but the last, so three features A, B, C
                    // produce "A, B, C".
                    string comma = (i < features.Length - 1) ? ", " : "";
                    flog.Append(features[i].Name + comma);
                    _availableUserFeatures.Add(features[i].Id, features[i]);
                }
            }
            else
            {
                Debug.Log($"[{nameof(LicensingManager)}] No Licenses available!");
            }
        }
        
        /// <summary>
        /// Clears the dictionary before awaiting the server, so under user-based licensing features
        /// read as unavailable while the request runs. The finally block clears the busy flag and
        /// the stored token source whether the call succeeded or was cancelled.
        /// </summary>
        private async Task GetAvailableUserFeaturesAsync(CancellationToken token)
        {
            try
            {
                IsProcessingAvailableUserFeatures = true;
                _availableUserFeatures.Clear();
                (Feature[] Features, string Error) result = await WebClientManager.Instance.GetAvailableUserFeaturesAsync();
                Feature[] features = result.Item1;
                token.ThrowIfCancellationRequested();
                StringBuilder flog = new StringBuilder();
                if (features != null)
                {
                    for (int i = 0; i < features.Length; i++)
                    {
                        string comma = (i < features.Length - 1) ? ", " : "";
                        flog.Append(features[i].Name + comma);
                        _availableUserFeatures.Add(features[i].Id, features[i]);
                    }
                }

                // Raised only after the full list is stored, so handlers can query the
                // Is...Available properties.
                AvailableLicenseFeaturesEvaluated?.Invoke();
            }
            catch (OperationCanceledException ex)
            {
                Debug.LogWarning($"{nameof(GetAvailableUserFeaturesAsync)} Cancelled - {ex.Message}");
            }
            finally
            {
                IsProcessingAvailableUserFeatures = false;
                _userFeaturesCancellationTokenSource = null;
            }
        }

        /// <summary>
        /// Online: without user-based licensing every feature is allowed, otherwise the matching
        /// availability property decides and types not listed, such as ProductBuild and
        /// VisualDigitalTwin, are refused. Offline: allowed unless the stored version is flexible,
        /// in which case a valid retained license for the type is needed.
        /// </summary>
        public bool CheckUserFeatureAvailable(EFeatureType featureType)
        {
            if (!_isWorkingOffline)
            {
                if (!UserBasedLicensing) {
                    return true;
                }

                return featureType switch
                {
                    EFeatureType.Visualization => IsVisualizationAvailable,
                    EFeatureType.ProductionLayout => IsFactoryLayoutAvailable,
                    EFeatureType.FactoryLayout => IsFactoryLayoutAvailable,
                    EFeatureType.DesignReview => IsDesignReviewAvailable,
                    EFeatureType.GuidesAuthor => IsGuidesAuthorAvailable,
                    EFeatureType.GuidesOperator => IsGuidesOperatorAvailable,
                    EFeatureType.Cintoo => IsCintooAvailable,
                    EFeatureType.TimeAndMotion => IsTimeAndMotionAvailable,
                    _ => false
                };
            }
            // else:
            return PreviousLicensingVersion != LicensingVersion.FlexibleLicensing ||
                   _validOfflineFeatureTypes.Contains(featureType);
        }

        /// <summary>
        /// Maps an experience to the feature type that licenses it; Layout maps to FactoryLayout,
        /// Snapshots to GuidesOperator, and anything else to Unsupported.
        /// </summary>
        public EFeatureType GetFeatureFromExperienceType(EExperienceType featureString)
        {
            return featureString switch
            {
                EExperienceType.Visualization   => EFeatureType.Visualization,
                EExperienceType.Layout          => EFeatureType.FactoryLayout,
                EExperienceType.Guide           => EFeatureType.GuidesAuthor,
                EExperienceType.Snapshots       => EFeatureType.GuidesOperator,
                EExperienceType.TimeAndMotion   => EFeatureType.TimeAndMotion,
                _ => EFeatureType.Unsupported,
            };
        }

        /// <summary>
        /// Display names for messages; the three layout types share "Layout" and any other type
        /// falls back to its enum name.
        /// </summary>
        public string GetFeatureNameFromFeatureType(EFeatureType featureType)
        {
            return featureType switch
            {
                EFeatureType.Visualization => "Visualization",
                EFeatureType.ProductionLayout => "Layout",
                EFeatureType.FactoryLayout => "Layout",
                EFeatureType.DesignReview => "Layout",
                EFeatureType.GuidesAuthor => "Guides Author",
                EFeatureType.GuidesOperator => "Guides Operator",
                _ => featureType.ToString(),
            };
        }

        /// <summary>
        /// Invoked every 30 seconds by InvokeRepeating from Start. The heartbeat calls are not
        /// awaited, so their results and errors are not observed here.
        /// </summary>
        private void FeatureLicenseHeartbeat()
        {
            if (!_userBasedLicensing || _checkedOutLicenses.Count == 0)
            {
                return;
            }

            foreach (KeyValuePair<EFeatureType, Tuple<string, string, string>> license in _checkedOutLicenses)
            {
                WebClientManager.Instance.HeartbeatUserLicenseFeatureFileAsync(license.Value.Item1);
            }
        }

        /// <summary>
        /// Points _featureFile at the retained file for the feature and validates it; the outcome
        /// is in IsValid and Error.
        /// </summary>
        private async Task ValidateOfflineFeatureAsync(EFeatureType feature)
        {
            _featureFile = GetFeatureLicenseFileByFeatureType(feature, true);
            IsValid = false;
            IsChecking = true;
            await ValidateOfflineLicenseAsync();
        }

        /// <summary>
        /// Reads and decodes _featureFile and validates it as an offline license, so it is never
        /// added to _checkedOutLicenses. A file that does not decrypt yields null items, and the
        /// resulting exception is reported through the catch block.
        /// </summary>
        private async Task ValidateOfflineLicenseAsync()
        {
            try
            {
                if (!String.IsNullOrEmpty(_featureFile))
                {
                    if (File.Exists(_featureFile))
                    {
                        byte[] data = await File.ReadAllBytesAsync(_featureFile);
                        string[] items = await DecodeFeatureLicenseAsync(data);
                        ValidateFeatureLicense(items, true);
                    }
                    else
                        errorCode = LicenseError.NoFile;
                }
                // Error is rewritten from errorCode on every path that reaches here, replacing any
                // earlier message.
                LicenseErrorCodeToErrorString();
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        /// <summary>
        /// Returns the first six fields of a license file, or Empty when the file is missing or has
        /// fewer than six fields. Like the validator it also clears IsChecking and rewrites Error
        /// from errorCode.
        /// </summary>
        private async Task<LicenseContents> GetLicenseFileContentsAsync(string featureFile)
        {
            LicenseContents licenseContents = LicenseContents.Empty;
            try
            {
                if (!String.IsNullOrEmpty(featureFile))
                {
                    if (File.Exists(featureFile))
                    {
                        byte[] data = await File.ReadAllBytesAsync(featureFile);
                        string[] items = await DecodeFeatureLicenseAsync(data);
                        // The property pattern checks for non-null items and at least six entries,
                        // so six fields exist before they are indexed.
                        if (items is { Length: > 5 })
                        {
                            licenseContents = new LicenseContents(items[0], items[1], items[2], items[3], items[4], items[5]);
                        }
                    }
                    else
                        errorCode = LicenseError.NoFile;
                }
                LicenseErrorCodeToErrorString();
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }

            return licenseContents;
        }

        /// <summary>
        /// Returns the decrypted text, or null after logging when anything fails, including
        /// cancellation. The passkey depends on ApplicationManager.Instance.IsProApp, so the
        /// derived key differs between the two app variants.
        /// </summary>
        private async Task<string> DecryptAsync(byte[] encodedData, CancellationToken cancellationToken)
        {
            try
            {
                byte[] passkey = (ApplicationManager.Instance.IsProApp ?
                    Encoding.UTF8.GetBytes("PRO_LICENSE_PASSKEY_PLACEHOLDER") :
                    Encoding.UTF8.GetBytes("LICENSE_PASSKEY_PLACEHOLDER"));
                string Result = null;

                using (RijndaelManaged rmKey = new RijndaelManaged())
                {
                    // PBKDF2 with 10,000 iterations turns the passkey and fixed salt into key
                    // material; Rfc2898DeriveBytes uses SHA-1 unless told otherwise.
                    Rfc2898DeriveBytes pwdGen = new Rfc2898DeriveBytes(Encoding.UTF8.GetString(passkey), Encoding.UTF8.GetBytes("SALT_PLACEHOLDER")) { IterationCount = 10000 };
                    rmKey.Mode = CipherMode.CBC;
                    // 32 bytes gives AES-256; the Rijndael block size defaults to 128 bits, which
                    // is why the IV below is 16 bytes. Padding stays at the PKCS7 default.
                    rmKey.Key = pwdGen.GetBytes(32); // 32bytes == 256bits
                    rmKey.IV = Encoding.UTF8.GetBytes("8FF14F9290CC9884");

                    using (ICryptoTransform transform = rmKey.CreateDecryptor())
                    {
                        using (MemoryStream mStream = new MemoryStream(encodedData))
                        {
                            using (CryptoStream cStream = new CryptoStream(mStream, transform, CryptoStreamMode.Read))
                            {
                                using (StreamReader srDecrypt = new StreamReader(cStream))
                                {
                                    // Decryption happens while the stream is read, so bad key or
                                    // padding errors surface here and go to the catch block.
                                    Result = await srDecrypt.ReadToEndAsync().WithCancellation(cancellationToken);
                                }
                            }
                        }
                    }
                }
                return Result;
            }
            catch (Exception e)
            {
                Debug.Log("Decryption exception: " + e.Message);
                return null;
            }
        }

        /// <summary>
        /// Checks a machine license: the text must hold at least two ';' fields, the first equal to
        /// this machine's ID and the second an expiry in ddMMyy form. IsValid is only ever set to
        /// true here, so callers set it to false first.
        /// </summary>
        private async Task ValidateAsync(byte[] data, CancellationToken cancellationToken, bool isMainLicense = true)
        {
            errorCode = LicenseError.None;
            string contents = await DecryptAsync(data, cancellationToken);
            string[] items = contents?.Split(';');
            if (items?.Length > 1)
            {
                if (items[0] == _id)
                {
                    // Dates are compared with local time; a parsed date is midnight, so a license
                    // stops counting at the start of its expiry day.
                    if (DateTime.TryParseExact(items[1], "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime expiryDate))
                    {
                        if (expiryDate < DateTime.Now)
                        {
                            errorCode = LicenseError.DateExpired;
                        }
                        else if (expiryDate > DateTime.Now.AddDays(200))
                        {
                            errorCode = LicenseError.FutureDate;
                        }
                        else
                        {
                            IsValid = true;
                        }
                    }
                    else
                        errorCode = LicenseError.BadFile;
                }
                else
                    errorCode = LicenseError.BadID;
            }
            else
                errorCode = LicenseError.BadFile;

            // For the main license the server may return a fuller explanation of the error code;
            // otherwise a generic message is used, but only if no Error is already set.
            if (errorCode != LicenseError.None)
            {
                VerboseDebug.Log("License Validate Error: " + errorCode, LogType.Log);
                if (isMainLicense)
                {
                    string moreInfo = await WebClientManager.Instance.LicenseErrorAsync(_id, (int)errorCode, cancellationToken);
                    if (!string.IsNullOrEmpty(moreInfo))
                        Error = moreInfo;
                }

                if (string.IsNullOrEmpty(Error))
                    Error = $"License validation error!\n[{errorCode}]\nPlease contact Northwind Labs.";
            }
        }

        /// <summary>
        /// Decrypts and splits on ';'; returns null when decryption fails.
        /// </summary>
        private async Task<string[]> DecodeFeatureLicenseAsync(byte[] data)
        {
            string contents = await DecryptAsync(data, new CancellationTokenSource().Token);
            string[] contentsList = contents?.Split(';');
            return contentsList;
        }

        /// <summary>
        /// Hook that lets a subclass map a server feature name onto one of the Feature_ constants
        /// before ValidateFeatureLicense switches on it; the base returns it unchanged.
        /// </summary>
        protected virtual string GetStandardisedFeature(string feature)
        {
            return feature;
        }

        /// <summary>
        /// Fields: [0] checkout ID, [1] user, [2] licensed feature, [3] machine ID, [4] expiry,
        /// then optional [5] check-in key and [6] server ID. Fewer than five fields throws, which
        /// the calling methods catch. The machine field must equal _id, and an empty expiry counts
        /// as never expiring.
        /// </summary>
        private void ValidateFeatureLicense(string[] items, bool isOfflineLicense = false)
        {
            errorCode = LicenseError.None;
            string toEncryptFor = items[0];
            string licensedFeature = items[2];
            string machineCode = items[3];
            string expiryDate = items[4];
            string checkinKey = "";
            string serverIdString = "";
            if (items.Length >= 6)
            {
                checkinKey = items[5];
            }
            if (items.Length >= 7)
            {
                serverIdString = items[6];
            }

            if (machineCode == _id)
            {
                if (!string.IsNullOrEmpty(expiryDate))
                {
                    bool dateParsed = false;
                    // Three parse attempts: general formats with offsets converted to UTC, then
                    // round-trip kind, then exact ddMMyy. A string with no offset keeps its clock
                    // time, and it is compared with UtcNow as if it were UTC.
                    if (DateTime.TryParse(expiryDate, null, DateTimeStyles.AdjustToUniversal, out DateTime expiryDateDt))
                    {
                        dateParsed = true;
                    }
                    else if (DateTime.TryParse(expiryDate, null, DateTimeStyles.RoundtripKind, out expiryDateDt))
                    {
                        dateParsed = true;
                    }
                    else if (DateTime.TryParseExact(expiryDate, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out expiryDateDt))
                    {
                        dateParsed = true;
                    }

                    if (dateParsed)
                    {
                        // Valid window runs from now (UTC) to 200 days ahead; outside it the code
                        // is DateExpired or FutureDate.
                        if (expiryDateDt < DateTime.UtcNow)
                        {
                            errorCode = LicenseError.DateExpired;
                        }
                        else if (expiryDateDt > DateTime.UtcNow.AddDays(200))
                        {
                            errorCode = LicenseError.FutureDate;
                        }
                        else if (!string.IsNullOrEmpty(serverIdString))
                        {
                            string currentCacheID = _fileCacheManager.CurrentServerCache.ServerID.ToString();
                            if (serverIdString == currentCacheID)
                            {
                                IsValid = true;
                            }
                        }
                        else
                        {
                            IsValid = true;
                        }
                    }
                    else
                        errorCode = LicenseError.BadFile;
                }
                else
                {
                    IsValid = true;
                }
                // Offline licenses are only validated; recording them would make the heartbeat and
                // check-in touch licenses the server has retained.
                if (isOfflineLicense) return;

                if (!_isWorkingOffline)
                {
                    string typeFeature = GetStandardisedFeature(licensedFeature);
                    // Each case replaces any earlier entry for its type, so repeated checks keep
                    // one checkout per type. Feature names not listed here, such as the visual
                    // digital twin, are not recorded, and ProductBuild requests come back under
                    // the guides operator name.
                    switch (typeFeature)
                    {
                        case Feature_Visualization:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.Visualization))
                            {
                                _checkedOutLicenses[EFeatureType.Visualization] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.Visualization, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_FactoryLayout:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.FactoryLayout))
                            {
                                _checkedOutLicenses[EFeatureType.FactoryLayout] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.FactoryLayout, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_DesignReview:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.DesignReview))
                            {
                                _checkedOutLicenses[EFeatureType.DesignReview] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.DesignReview, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_GuidesAuthor:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.GuidesAuthor))
                            {
                                _checkedOutLicenses[EFeatureType.GuidesAuthor] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.GuidesAuthor, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_GuidesOperator:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.GuidesOperator))
                            {
                                _checkedOutLicenses[EFeatureType.GuidesOperator] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.GuidesOperator, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_Cintoo:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.Cintoo))
                            {
                                _checkedOutLicenses[EFeatureType.Cintoo] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.Cintoo, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                        case Feature_TimeAndMotion:
                            if (_checkedOutLicenses.ContainsKey(EFeatureType.TimeAndMotion))
                            {
                                _checkedOutLicenses[EFeatureType.TimeAndMotion] = new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature);
                            }
                            else
                            {
                                _checkedOutLicenses.Add(EFeatureType.TimeAndMotion, new Tuple<string, string, string>(toEncryptFor, checkinKey, licensedFeature));
                            }
                            break;
                    }
                }
            }
            else
                errorCode = LicenseError.BadID;
        }

        /// <summary>
        /// Returns the fifth decoded field, or an empty string when decryption fails or there are
        /// too few fields; an empty string fails every parse in the caller, so that file is
        /// skipped.
        /// </summary>
        private async Task<string> GetValidFeatureLicenseExpiryAsync(string offlineLicenseFile)
        {
            byte[] fileData = await File.ReadAllBytesAsync(offlineLicenseFile);
            string decodedFileString = await DecryptAsync(fileData, new CancellationTokenSource().Token);
            string[] decryptedItems = decodedFileString?.Split(';');
            string expiryDateItem = decryptedItems?.Length > 4 ? decryptedItems[4] : string.Empty;
            return expiryDateItem;
        }

        /// <summary>
        /// An empty or null error string from the web service means the TVP is valid. Error always
        /// ends as the returned or substituted message, empty on success, and IsChecking is cleared
        /// last so pollers see a final Error.
        /// </summary>
        private async Task CheckValidTVPAsync(CancellationToken cancellationToken)
        {
            string error = "";
            try
            {
                Error = null;
                IsValid = false;
                error = await WebClientManager.Instance.CheckValidTVPAsync(cancellationToken);
                IsValid = string.IsNullOrEmpty(error);
            }
            catch (Exception)
            {
                error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
            }
            finally
            {
                Error = error;
                IsChecking = false;
            }
        }

        // Server License
        private async Task RequestLicenseAsync(CancellationToken cancellationToken)
        {
            // On success the license bytes overwrite the local file before validation, and the web
            // client is enabled only if they validate. On failure the cached file is deleted when
            // the machine is unregistered or the server reports a license error; a registered
            // machine also has the web client disabled.
            try
            {
                LicenseResult result = await WebClientManager.Instance.RequestLicenseAsync(_id, cancellationToken);

                Error = null;
                if (result.license != null)
                {
                    using (FileStream fs = new FileStream(_licenseFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await fs.WriteAsync(result.license, 0, result.license.Length, cancellationToken);
                    }
                    await ValidateAsync(result.license, cancellationToken, true);
                    WebClientManager.Instance.SetEnabled(IsValid);
                }
                else
                {
                    bool removeLocalLicenseCache = false;
                    if (result.isUnregistered)
                    {
                        removeLocalLicenseCache = true;
                    }
                    else
                    {
                        WebClientManager.Instance.SetEnabled(false);
                    }

                    if (!string.IsNullOrEmpty(result.error))
                    {
                        if (result.isLicenseError)
                        {
                            removeLocalLicenseCache = true;
                        }

                        Error = result.error;
                    }
                    else
                    {
                        Error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
                    }
                    
                    if (removeLocalLicenseCache && File.Exists(_licenseFile))
                    {
                        File.Delete(_licenseFile);
                        VerboseDebug.Log("Server License Error: removed local license", LogType.Log);
                    }
                }
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        private async Task RequestFeatureLicenseAsync()
        {
            try
            {
                // User-based licensing checks the feature out for the signed-in user; otherwise it
                // is requested for the machine. Either way _feature and _alternateFeature must
                // already be set.
                LicenseResult licenseResult;
                if (_userBasedLicensing)
                {
                    licenseResult = await WebClientManager.Instance.CheckoutUserLicenseFeatureFileAsync(_id, _feature, _alternateFeature);
                }
                else
                {
                    licenseResult = await WebClientManager.Instance.RequestFeatureLicenseAsync(_id, _feature, _alternateFeature);
                }

                Error = null;
                if (licenseResult.license != null)
                {
                    // The file is written before validation, so even a license that fails
                    // validation is left on disk at _featureFile.
                    using (FileStream fs = new FileStream(_featureFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await fs.WriteAsync(licenseResult.license, 0, licenseResult.license.Length);
                    }
                    // User-based licenses use the feature format; while reacquiring a missing
                    // offline license the fetched one is validated as offline so it is not tracked
                    // as checked out.
                    if (_userBasedLicensing)
                    {
                        string[] items = await DecodeFeatureLicenseAsync(licenseResult.license);
                        ValidateFeatureLicense(items, _reacquiringMissingLicense);
                    }
                    else
                    {
                        // Machine-style licenses skip the server error lookup that main licenses
                        // get.
                        await ValidateAsync(licenseResult.license, new CancellationTokenSource().Token, false);
                    }

                    // Replaces any message ValidateAsync set with the short text for errorCode.
                    LicenseErrorCodeToErrorString();
                }
                else
                {
                    // Same cleanup rule as RequestLicenseAsync: delete the cached feature file if
                    // the machine is unregistered or the server reports a license error.
                    bool removeLocalLicenseCache = false;
                    if (licenseResult.isUnregistered)
                    {
                        removeLocalLicenseCache = true;
                    }

                    if (!string.IsNullOrEmpty(licenseResult.error))
                    {
                        if (licenseResult.isLicenseError)
                        {
                            removeLocalLicenseCache = true;
                        }

                        Error = licenseResult.error;
                    }
                    else
                    {
                        Error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
                    }
                    
                    if (removeLocalLicenseCache && File.Exists(_featureFile))
                    {
                        File.Delete(_featureFile);
                        VerboseDebug.Log("Server License Error: removed local license", LogType.Log);
                    }
                }
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        /// <summary>
        /// Asks the server to retain a checked-out license for offline use and writes the returned
        /// license to _featureFile, which the caller points at the offline path. The file is not
        /// validated here; Error comes from whatever errorCode the last validation left.
        /// </summary>
        private async Task RequestOfflineFeatureLicenseAsync(string featureCheckoutID)
        {
            try
            {
                LicenseResult licenseResult = await WebClientManager.Instance.RetainUserLicenseFeatureFileAsync(featureCheckoutID);

                Error = null;
                if (licenseResult.license != null)
                {
                    using (FileStream fs = new FileStream(_featureFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await fs.WriteAsync(licenseResult.license, 0, licenseResult.license.Length);
                    }
                    LicenseErrorCodeToErrorString();
                }
                else
                {
                    Error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
                }
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        /// <summary>
        /// Checks a retained license back in; the server returns an online license that is written
        /// to _featureFile (set by the caller to the online path) and validated online, so the
        /// feature is recorded in _checkedOutLicenses again.
        /// </summary>
        private async Task RequestReturnOfflineFeatureLicenseAsync(string featureCheckoutID, string featureCheckinID)
        {
            try
            {
                LicenseResult licenseResult = await WebClientManager.Instance.CheckInRetainedUserLicenseFeatureFileAsync(featureCheckoutID, featureCheckinID);

                Error = null;
                if (licenseResult.license != null)
                {
                    using (FileStream fs = new FileStream(_featureFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await fs.WriteAsync(licenseResult.license, 0, licenseResult.license.Length);
                    }
                    string[] items = await DecodeFeatureLicenseAsync(licenseResult.license);
                    ValidateFeatureLicense(items);

                    LicenseErrorCodeToErrorString();
                }
                else
                {
                    Error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
                }
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }
        
        /// <summary>
        /// Re-retains a license by its checkout ID and overwrites the offline file at _featureFile,
        /// so the new file carries the server's new expiry.
        /// </summary>
        private async Task RequestExtendOfflineFeatureLicenseAsync(string featureCheckoutID)
        {
            try
            {
                LicenseResult licenseResult = await WebClientManager.Instance.RetainUserLicenseFeatureFileAsync(featureCheckoutID);

                Error = null;
                if (licenseResult.license != null)
                {
                    using (FileStream fs = new FileStream(_featureFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await fs.WriteAsync(licenseResult.license, 0, licenseResult.license.Length);
                    }
                    LicenseErrorCodeToErrorString();
                }
                else
                {
                    Error = $"There was an issue communicating with the {ApplicationManager.XR_PRODUCT_GROUP_NAME} Web Service\nPlease check all network settings and try again.";
                }
            }
            catch (Exception e)
            {
                Error = $"The license could not be validated:\n{e.Message}";
            }
            finally
            {
                IsChecking = false;
            }
        }

        /// <summary>
        /// Fetches the functionality list, retrying while the server is still starting up, then
        /// decides the flags. DetermineClientFunctionality runs in finally, so flags are set even
        /// after an exception or cancellation.
        /// </summary>
        private async Task RequestClientFunctionalityAsync(CancellationToken cancellationToken)
        {
            try
            {
                _functionalityEndpointFailure = false;
                _clientFunctionality.Clear();

                // Starting at -1 means the first pass increments to 0 and skips the delay; later
                // passes wait one second. The loop stops once retries reaches 20, so at most 21
                // calls and 20 seconds of delay.
                int retries = -1;
                string resultError;
                Functionality[] results;
                bool isNotFoundError;
                do
                {
                    if (++retries > 0)
                        await Task.Delay(1000, cancellationToken);
                    (Functionality[] Features, string Error) result = await WebClientManager.Instance.GetClientFunctionalityAsync(cancellationToken);
                    results = result.Features;
                    resultError = result.Error;
                } 
                while (retries < 20 && (resultError?.EndsWith("StartupInProgress.") ?? false));

                // A 404 means the server has no functionality endpoint; with no results that is
                // recorded as an endpoint failure rather than shown as an error.
                isNotFoundError = resultError?.EndsWith("(404) Not Found.") ?? false;
                
                // Only the first error is kept: if Error already holds a message, the new one is
                // only logged.
                if (string.IsNullOrEmpty(Error) && !isNotFoundError)
                    Error = resultError;
                else
                {
                    if (isNotFoundError && results == null)
                        _functionalityEndpointFailure = true;
                    VerboseDebug.Log(
                        "RequestClientFunctionality returned an error when " +
                        "attempting to reach the new client functionality endpoint: " + resultError, LogType.Log);
                }


                if (results != null)
                {
                    foreach (Functionality functionality in results)
                    {
                        // Dictionary.Add throws on a duplicate name; the catch below then sets
                        // Error while the entries added so far stay in place.
                        _clientFunctionality.Add(functionality.Name, functionality);
                    }                    
                }
            }
            catch (Exception e)
            {
                Error = "Exception: " + e.Message;
            }
            finally
            {
                DetermineClientFunctionality();
                IsProcessingClientFunctionalities = false;
            }
        }

        /// <summary>
        /// With an error or endpoint failure and nothing received, every feature is enabled under
        /// the oldest licensing mode. Otherwise every flag starts off and is switched on only by
        /// its entry in the list.
        /// </summary>
        private void DetermineClientFunctionality()
        {

            if (!string.IsNullOrEmpty(Error) || _functionalityEndpointFailure)
            {
                if (_clientFunctionality.Count == 0)
                {
                    _collaborationLicense = true;
                    _commentsLicense = true;
                    _checklistsLicense = true;
                    _panoramicViewerLicense = true;
                    _userBasedLicensing = false;
                    _retainLicensesPossible = false;
                    _licensingVersion = LicensingVersion.PreLicenseFeatureUpdate;
                    return;
                }
            }

            _collaborationLicense = false;
            _commentsLicense = false;
            _checklistsLicense = false;
            _panoramicViewerLicense = false;
            _userBasedLicensing = false;
            _retainLicensesPossible = false;
            _licensingVersion = LicensingVersion.PreLicenseFeatureUpdate;

            // Collaboration needs both session creation and joining.
            if (BoolValue(Create_Session_Support) && BoolValue(Join_Session_Support))
            {
                _collaborationLicense = true;
            }
            
            if (BoolValue(Comments_Support))
            {
                _commentsLicense = true;
            }
            
            if (BoolValue(Checklists_Support))
            {
                _checklistsLicense = true;
            }
            
            if (BoolValue(Panoramic_Viewer_Support))
            {
                _panoramicViewerLicense = true;
            }

            // Any LicensingMode version other than 2021 or 2021Q3 leaves the oldest licensing mode
            // in place.
            if (BoolValue(Licensing_Mode))
            {
                if (_clientFunctionality[Licensing_Mode].Version == "2021" || 
                    _clientFunctionality[Licensing_Mode].Version == "2021Q3")
                {
                    _licensingVersion = LicensingVersion.LicenseFeatureUpdate;
                }
            }

            // User-based licensing sets FlexibleLicensing whatever LicensingMode said, and only
            // then can retaining licenses be allowed.
            if (BoolValue(User_Based_Licensing))
            {
                _userBasedLicensing = true;
                _licensingVersion = LicensingVersion.FlexibleLicensing;
                if (BoolValue(Can_Retain_Licenses))
                {
                    _retainLicensesPossible = true;
                }
            }
        }

        /// <summary>
        /// Returns the parsed Available value of a functionality, or defaultValue when the entry is
        /// missing or its text does not parse. bool.TryParse ignores case and surrounding spaces,
        /// so "True" gives true while "yes" gives the default.
        /// </summary>
        private bool BoolValue(string clientFunctionalityName, bool defaultValue = false)
        {
            bool value = defaultValue;
            if (_clientFunctionality.ContainsKey(clientFunctionalityName) &&
                !bool.TryParse(_clientFunctionality[clientFunctionalityName].Available, out value))
            {
                // TryParse sets value to false on failure, so the default has to be restored here.
                value = defaultValue;
            }

            return value;
        }

        /// <summary>
        /// Presence of the feature ID in the user's list is enough; otherwise the caller's default
        /// is returned.
        /// </summary>
        protected bool AvailableFeatureBool(string featureName, bool defaultValue = false)
        {
            bool value = defaultValue;
            if (_availableUserFeatures.ContainsKey(featureName))
            {
                value = true;
            }

            return value;
        }

        /// <summary>
        /// Coroutine that retains the selected checked-out licenses for offline use. Only the
        /// layout types and GuidesOperator can be retained; other requested types are skipped.
        /// Afterwards it stores the feature list, user, TVP, latest expiry and licensing version so
        /// offline mode can find them.
        /// </summary>
        public System.Collections.IEnumerator MonitorTakeLicensesOffline(List<EFeatureType> licenseFeaturesToTakeOffline)
        {
            Dictionary<EFeatureType, string> licensesToRemoveFromHeartbeat = new Dictionary<EFeatureType, string>();
            string offlineLicensingFeaturesString = "";
            _licensesTakenOffline = false;
            
            foreach (KeyValuePair<EFeatureType, Tuple<string, string, string>> featureLicense in _checkedOutLicenses)
            {
                // The online file path is taken before the filter so the online file can be
                // deleted once the license is retained.
                string featureFile = GetFeatureLicenseFileByFeatureType(featureLicense.Key);
                if (!licenseFeaturesToTakeOffline.Contains(featureLicense.Key)) continue;

                switch (featureLicense.Key)
                {
                    case EFeatureType.ProductionLayout:
                    case EFeatureType.FactoryLayout:
                    case EFeatureType.DesignReview:
                    case EFeatureType.GuidesOperator:
                    {
                        _featureFile = GetFeatureLicenseFileByFeatureType(featureLicense.Key, true);
                        IsValid = false;
                        IsChecking = true;
                        Task requestTask = Task.Run(() => { return RequestOfflineFeatureLicenseAsync(featureLicense.Value.Item1); });
                        yield return new WaitUntil(() => requestTask.IsCompleted);
                        // _licensesTakenOffline doubles as "an entry was already written", so a
                        // comma goes before every entry but the first.
                        if (_licensesTakenOffline) offlineLicensingFeaturesString += ",";
                        offlineLicensingFeaturesString += $"{featureLicense.Key}:{featureLicense.Value.Item3}";
                        _licensesTakenOffline = true;
                        if (File.Exists(featureFile))
                        {
                            File.Delete(featureFile);
                        }
                        licensesToRemoveFromHeartbeat.Add(featureLicense.Key, "");
                        break;
                    }
                }
            }

            // Entries are removed after the loop because changing a Dictionary while enumerating
            // it throws; once removed, the heartbeat no longer reports them.
            if (_licensesTakenOffline)
            {
                foreach (KeyValuePair<EFeatureType, string> featureLicense in licensesToRemoveFromHeartbeat)
                {
                    _checkedOutLicenses.Remove(featureLicense.Key);
                }
            }

            _offlineFeatureTypes = offlineLicensingFeaturesString;
            PlayerPrefs.SetString(CreateClientPrefString(Offline_Licensing_Features), offlineLicensingFeaturesString);
            
             // Classifies the newly written offline files into valid, expired and missing before
             // their expiry dates are read.
             yield return StartCoroutine(UpdateOfflineLicenseFeatureStatus());

            _licensesTakenOfflineFromTVP = WebClientManager.Instance.WebURL;
            _licensesTakenOfflineByUser = WebClientManager.Instance.SignedInUserName;
            PlayerPrefs.SetString(CreateClientPrefString(Offline_Licensing_User_Email), _licensesTakenOfflineByUser);
            
            Task<List<Tuple<EFeatureType, DateTime>>> featureExpiryTask = Task.Run(() => { return GetOfflineLicenseExpiryDatesAsync(_validOfflineFeatureTypes); });
            yield return new WaitUntil(() => featureExpiryTask.IsCompleted);
            List<Tuple<EFeatureType, DateTime>> expiryDates = featureExpiryTask.Result;

            // Keeps the latest expiry; e.g. files expiring in 3 and 10 days store the 10-day date.
            // It is written with the current culture's default format and read back with
            // DateTime.TryParse.
            if (expiryDates.Count > 0)
            {
                var expiryDate = expiryDates[0].Item2;
                for (var i = 1; i < expiryDates.Count; ++i)
                {
                    if (expiryDate < expiryDates[i].Item2)
                    {
                        expiryDate = expiryDates[i].Item2;
                    }
                }

                PlayerPrefs.SetString(CreateClientPrefString(Offline_Licensing_Expiry), expiryDate.ToString());
                _offlineLicensingExpiry = expiryDate;
            }

            // Recording FlexibleLicensing here is what lets offline CheckFeatureLicense and
            // CheckUserFeatureAvailable accept the retained licenses later.
            WriteTVPLicensingVersionToPlayerPrefs();
            CheckOfflinePrefsValid();
            yield return null;
        }
        
        /// <summary>
        /// Returns every valid retained license to the server, which hands back an online license
        /// that is then tracked as checked out, deletes the offline files and expired ones, and
        /// clears the offline prefs.
        /// </summary>
        public System.Collections.IEnumerator MonitorConvertOfflineLicensesToOnline()
        {
            yield return StartCoroutine(UpdateOfflineLicenseFeatureStatus());

            for (var i = 0; i < _validOfflineFeatureTypes.Count; i++)
            {
                var feature = _validOfflineFeatureTypes[i];
                var offlineLicenseFile = GetFeatureLicenseFileByFeatureType(feature, true);

                // RequestReturnOfflineFeatureLicenseAsync writes to _featureFile, so it must point
                // at the online path, not the retained one.
                _featureFile = GetFeatureLicenseFileByFeatureType(_validOfflineFeatureTypes[i]);

                // The lambdas capture the loop variable i; that is only correct because each task
                // is waited for before i changes.
                Task<LicenseContents> contentsTask = Task.Run(() => { return GetLicenseFileContentsAsync(GetFeatureLicenseFileByFeatureType(_validOfflineFeatureTypes[i], true)); });
                yield return new WaitUntil(() => contentsTask.IsCompleted);

                IsValid = false;
                IsChecking = true;
                Task returnTask = Task.Run(() => { return RequestReturnOfflineFeatureLicenseAsync(contentsTask.Result.checkoutID, contentsTask.Result.checkinKey); });
                yield return new WaitUntil(() => returnTask.IsCompleted);
                _licensesTakenOffline = true;
                if (File.Exists(offlineLicenseFile))
                {
                    File.Delete(offlineLicenseFile);
                }
            }
            
            if (_expiredOfflineFeatureTypes.Count != 0)
            {
                RemoveExpiredOfflineLicenses(_expiredOfflineFeatureTypes);
            }
            _allOfflineLicenseFeatures.Clear();
            _validOfflineFeatureTypes.Clear();
            _expiredOfflineFeatureTypes.Clear();
            RemoveOfflineLicensingPrefRecords();
            yield return null;
        }

        /// <summary>
        /// Checks in all retained licenses only when they belong to the signed-in user, deleting
        /// each offline file, then clears the offline records and switches to online mode.
        /// </summary>
        public System.Collections.IEnumerator CheckInAllOfflineLicenses()
        {
            CheckOfflinePrefsValid();
            if (!_offlinePlayerPrefsMatch)
            {
                yield break;
            }

            yield return StartCoroutine(UpdateOfflineLicenseFeatureStatus());

            for (var i = 0; i < _validOfflineFeatureTypes.Count; i++)
            {
                // As above, the tasks capture i and are finished before the loop advances.
                Task<LicenseContents> contentsTask = Task.Run(() => { return GetLicenseFileContentsAsync(GetFeatureLicenseFileByFeatureType(_validOfflineFeatureTypes[i], true)); });
                yield return new WaitUntil(() => contentsTask.IsCompleted);
                Task checkInTask = Task.Run(() => { return CheckInFeatureLicenseAsync(_validOfflineFeatureTypes[i], contentsTask.Result.checkoutID, contentsTask.Result.checkinKey, true); });
                yield return new WaitUntil(() => checkInTask.IsCompleted);
            }
            if (_expiredOfflineFeatureTypes.Count != 0)
            {
                RemoveExpiredOfflineLicenses(_expiredOfflineFeatureTypes);
            }
            _allOfflineLicenseFeatures.Clear();
            _validOfflineFeatureTypes.Clear();
            _expiredOfflineFeatureTypes.Clear();
            RemoveOfflineLicensingPrefRecords();
            _isWorkingOffline = false;
            yield return null;
        }

        /// <summary>
        /// Re-retains every valid offline license to renew it, removes expired ones and stores the
        /// latest new expiry in PlayerPrefs. _offlineLicensingExpiry itself is not updated here;
        /// UseServerCache reloads it from the pref.
        /// </summary>
        public System.Collections.IEnumerator MonitorExtendOfflineLicenses()
        {
            yield return StartCoroutine(UpdateOfflineLicenseFeatureStatus());

            for (var i = 0; i < _validOfflineFeatureTypes.Count; i++)
            {
                _featureFile = GetFeatureLicenseFileByFeatureType(_validOfflineFeatureTypes[i], true);
                // The lambda reads the field when it runs, which is right only because nothing
                // changes _featureFile before the wait ends.
                Task<LicenseContents> contentsTask = Task.Run(() => { return GetLicenseFileContentsAsync(_featureFile); });
                yield return new WaitUntil(() => contentsTask.IsCompleted);

                IsValid = false;
                IsChecking = true;
                Task extendTask = Task.Run(() => { return RequestExtendOfflineFeatureLicenseAsync(contentsTask.Result.checkoutID); });
                yield return new WaitUntil(() => extendTask.IsCompleted);
                _licensesTakenOffline = true;
            }

            if (_expiredOfflineFeatureTypes.Count != 0)
            {
                RemoveExpiredOfflineLicenses(_expiredOfflineFeatureTypes);
            }
            
            Task<List<Tuple<EFeatureType, DateTime>>> expiryTask = Task.Run(() => { return GetOfflineLicenseExpiryDatesAsync(_validOfflineFeatureTypes); });
            yield return new WaitUntil(() => expiryTask.IsCompleted);
            List<Tuple<EFeatureType, DateTime>> expiryDates = expiryTask.Result;

            if (expiryDates.Count > 0)
            {
                var expiryDate = expiryDates[0].Item2;
                for (var i = 1; i < expiryDates.Count; ++i)
                {
                    if (expiryDate < expiryDates[i].Item2)
                    {
                        expiryDate = expiryDates[i].Item2;
                    }
                }

                PlayerPrefs.SetString(CreateClientPrefString(Offline_Licensing_Expiry), expiryDate.ToString());
            }
            yield return null;
        }

        /// <summary>
        /// Fetches a fresh license for each missing offline file into its offline path, using the
        /// licensed feature name stored in the prefs. _userBasedLicensing is forced on for the
        /// request and left on afterwards; _alternateFeature keeps whatever value it had.
        /// </summary>
        public System.Collections.IEnumerator MonitorReacquireMissingOfflineLicenses()
        {
            for (int i = 0; i < _missingOfflineFeatureTypes.Count; i++)
            {
                _featureFile = GetFeatureLicenseFileByFeatureType(_missingOfflineFeatureTypes[i].Item1, true);
                IsValid = false;
                IsChecking = true;
                _userBasedLicensing = true;
                _reacquiringMissingLicense = true;
                _feature = _missingOfflineFeatureTypes[i].Item2;
                Task requestTask = Task.Run(() => { return RequestFeatureLicenseAsync(); });
                yield return new WaitUntil(() => requestTask.IsCompleted);
                _reacquiringMissingLicense = false;
            }

            yield return StartCoroutine(UpdateOfflineLicenseFeatureStatus());
        }

        /// <summary>
        /// True only when the features, user and expiry prefs for the current server cache all
        /// exist; false when there is no cache manager or current cache.
        /// </summary>
        public bool CheckOfflineLicensesPresent()
        {
            if (_fileCacheManager == null || _fileCacheManager.CurrentServerCache == null)
                return false;

            ServerCacheHandler cacheHandler = _fileCacheManager.CurrentServerCache;
            
            string offlineLicensingFeaturesPreferenceString = CreateClientPrefString(Offline_Licensing_Features, cacheHandler);
            string offlineLicensingUserPreferenceString = CreateClientPrefString(Offline_Licensing_User_Email, cacheHandler);
            string offlineLicensingExpiryDatePreferenceString = CreateClientPrefString(Offline_Licensing_Expiry, cacheHandler);

            if (PlayerPrefs.HasKey(offlineLicensingFeaturesPreferenceString)
                && PlayerPrefs.HasKey(offlineLicensingUserPreferenceString)
                && PlayerPrefs.HasKey(offlineLicensingExpiryDatePreferenceString))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Found means some user has licenses retained for this cache; Match additionally requires
        /// that user to be the signed-in one.
        /// </summary>
        public void CheckOfflinePrefsValid()
        {
            _offlinePlayerPrefsMatch = false;
            _offlinePlayerPrefsFound = false;
            if (String.IsNullOrEmpty(_licensesTakenOfflineByUser))
            {
                return;
            }

            _offlinePlayerPrefsFound = true;
            
            if (_licensesTakenOfflineByUser != WebClientManager.Instance.SignedInUserName)
            {
                return;
            }

            _offlinePlayerPrefsMatch = true;
        }

        /// <summary>
        /// Sorts each recorded offline feature into valid, expired or missing. An existing file is
        /// validated; a missing file counts as expired once the recorded expiry has passed,
        /// otherwise as missing and reacquirable. With nothing valid or missing left, the offline
        /// prefs are removed.
        /// </summary>
        public System.Collections.IEnumerator UpdateOfflineLicenseFeatureStatus()
        {
            if (_refreshingOfflineLicenseFeatureStatus)
            {
                yield break;
            }

            _refreshingOfflineLicenseFeatureStatus = true;
            _allOfflineLicenseFeatures = new List<EFeatureType>();
            _validOfflineFeatureTypes = new List<EFeatureType>();
            _expiredOfflineFeatureTypes = new List<EFeatureType>();
            _missingOfflineFeatureTypes = new List<Tuple<EFeatureType, string>>();
            _offlineGuidesLicenseFound = false;
            if (!String.IsNullOrEmpty(_offlineFeatureTypes))
            {
                string [] offlineFeatureTypes = _offlineFeatureTypes.Split(',');
                for (int f = 0; f < offlineFeatureTypes.Length; f++)
                {
                    // Each entry must contain ':' and a valid EFeatureType name, otherwise
                    // indexing or Enum.Parse throws; e.g. "GuidesOperator:XR_GuidesOp" gives
                    // GuidesOperator and "XR_GuidesOp".
                    string [] offlineFeatureType = offlineFeatureTypes[f].Split(':');
                    string featureTypeString = offlineFeatureType[0];
                    string licensedFeatureString = offlineFeatureType[1];
                    EFeatureType featureType = (EFeatureType)Enum.Parse(typeof(EFeatureType), featureTypeString);
                    _allOfflineLicenseFeatures.Add(featureType);
                    var featureFile = GetFeatureLicenseFileByFeatureType(featureType, true);
                    if (File.Exists(featureFile))
                    {
                        _featureFile = featureFile;
                        if (featureType == EFeatureType.GuidesOperator)
                        {
                            _offlineGuidesLicenseFound = true;
                        }
                        IsValid = false;
                        IsChecking = true;
                        Task validateTask = Task.Run(() => { return ValidateOfflineLicenseAsync(); });
                        yield return new WaitUntil(() => validateTask.IsCompleted);

                        if (IsValid)
                        {
                            _validOfflineFeatureTypes.Add(featureType);
                        }
                        else
                        {
                            _expiredOfflineFeatureTypes.Add(featureType);
                        }
                    }
                    else
                    {
                        // if it is expired, just treat it that way
                        if (DateTime.UtcNow > _offlineLicensingExpiry)
                        {
                            _expiredOfflineFeatureTypes.Add(featureType);
                            continue;
                        }                        
                        
                        // otherwise, there is a time constraint and it is missing
                        string licensedFeatureName = licensedFeatureString;
                        // The stored licensed feature name is kept so
                        // MonitorReacquireMissingOfflineLicenses can request the same feature
                        // again.
                        _missingOfflineFeatureTypes.Add(new Tuple<EFeatureType, string>(featureType, licensedFeatureName));
                    }
                }
            }

            // With no valid or reacquirable licenses the offline records are useless, so they are
            // dropped along with the cached user and expiry.
            if (_validOfflineFeatureTypes.Count == 0 && _missingOfflineFeatureTypes.Count == 0)
            {
                RemoveOfflineLicensingPrefRecords();
            }
            _refreshingOfflineLicenseFeatureStatus = false;
            // Set even when the refresh found nothing, so waiters can proceed.
            HasInitialised = true;
        }

        [Obsolete]
        public List<Tuple<EFeatureType, DateTime>> GetOfflineLicenseExpiryDates(List<EFeatureType> validOfflineLicenses)
        {
            // Always returns an empty list; the async version does the work.
            return new List<Tuple<EFeatureType, DateTime>>();
        }

        /// <summary>
        /// Reads each retained file's expiry with the same three parse attempts as
        /// ValidateFeatureLicense; missing files and unparseable dates are left out of the result.
        /// </summary>
        public async Task<List<Tuple<EFeatureType, DateTime>>> GetOfflineLicenseExpiryDatesAsync(List<EFeatureType> validOfflineLicenses)
        {
            var validLicenseExpiryValues = new List<Tuple<EFeatureType, DateTime>>();
            for (int i = 0; i < validOfflineLicenses.Count; ++i)
            {
                var featureFile = GetFeatureLicenseFileByFeatureType(validOfflineLicenses[i], true);

                if (File.Exists(featureFile))
                {
                    var dateParsed = false;
                    var featureExpiryDateString = await GetValidFeatureLicenseExpiryAsync(featureFile);

                    if (DateTime.TryParse(featureExpiryDateString, null, DateTimeStyles.AdjustToUniversal, out DateTime featureExpiryDate))
                    {
                        dateParsed = true;
                    }
                    else if (DateTime.TryParse(featureExpiryDateString, null, DateTimeStyles.RoundtripKind, out featureExpiryDate))
                    {
                        dateParsed = true;
                    }
                    else if (DateTime.TryParseExact(featureExpiryDateString, "ddMMyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out featureExpiryDate))
                    {
                        dateParsed = true;
                    }

                    if (dateParsed)
                    {
                        validLicenseExpiryValues.Add(new Tuple<EFeatureType, DateTime>(validOfflineLicenses[i], featureExpiryDate));
                    }
                }
            }

            return validLicenseExpiryValues;
        }

        /// <summary>
        /// Deletes the offline files of the given types and drops them from the full offline list.
        /// The expired list is cleared after the loop, which is why the loop may be given that same
        /// list.
        /// </summary>
        public void RemoveExpiredOfflineLicenses(List<EFeatureType> expiredOfflineLicenseFeatures)
        {
            for (int i = 0; i < expiredOfflineLicenseFeatures.Count; ++i)
            {
                var featureFile = GetFeatureLicenseFileByFeatureType(expiredOfflineLicenseFeatures[i], true);
                
                if (!string.IsNullOrEmpty(featureFile) && File.Exists(featureFile))
                {
                    File.Delete(featureFile);
                }
                if (_allOfflineLicenseFeatures.Contains(expiredOfflineLicenseFeatures[i]))
                {
                    _allOfflineLicenseFeatures.Remove(expiredOfflineLicenseFeatures[i]);
                }
            }
            _expiredOfflineFeatureTypes.Clear();
            // Once no retained license remains, the offline prefs for the cache are removed too.
            if (_allOfflineLicenseFeatures.Count == 0)
            {
                RemoveOfflineLicensingPrefRecords(); 
            }
        }

        /// <summary>
        /// Builds the license path inside the current server cache's persistent data folder; a
        /// current server cache must exist. Online names depend on the licensing version, offline
        /// names do not; types without a mapping give an empty string.
        /// </summary>
        private string GetFeatureLicenseFileByFeatureType(EFeatureType feature, bool offlineMode = false)
        {
            string licenseFeatureFile = "";
            if (_fileCacheManager == null)
                _fileCacheManager = Managers.Get<FileCacheManager>();
            string persistentDataPath = _fileCacheManager.CurrentServerCache.PersistentDataPath;
            if (!offlineMode)
            {
                // ProductionLayout and FactoryLayout share one file, so checking either one
                // overwrites the other's license.
                if (_licensingVersion == LicensingVersion.LicenseFeatureUpdate || _licensingVersion == LicensingVersion.FlexibleLicensing)
                {
                    switch (feature)
                    {
                        case EFeatureType.ProductBuild:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindPB.dat");
                            break;
                        case EFeatureType.Visualization:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindVIS.dat");
                            break;
                        case EFeatureType.ProductionLayout:
                        case EFeatureType.FactoryLayout:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindFL.dat");
                            break;
                        case EFeatureType.DesignReview:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindDR.dat");
                            break;
                        case EFeatureType.GuidesAuthor:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindGA.dat");
                            break;
                        case EFeatureType.GuidesOperator:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindGO.dat");
                            break;
                        case EFeatureType.VisualDigitalTwin:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindVDT.dat");
                            break;
                        case EFeatureType.Cintoo:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindCIN.dat");
                            break;
                        case EFeatureType.TimeAndMotion:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindTAM.dat");
                            break;
                    }
                }
                else if (_licensingVersion == LicensingVersion.PreLicenseFeatureUpdate)
                {
                    // The oldest licensing mode has only two feature files, and all three layout
                    // types share one.
                    switch (feature)
                    {
                        case EFeatureType.ProductBuild:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindPB.dat");
                            break;
                        case EFeatureType.ProductionLayout:
                        case EFeatureType.FactoryLayout:
                        case EFeatureType.DesignReview:
                            licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindPL.dat");
                            break;
                    }
                }
            }
            else
            {
                // GuidesAuthor, VisualDigitalTwin, TimeAndMotion and the remaining type have no
                // offline file, so they cannot be retained.
                switch (feature)
                {
                    case EFeatureType.ProductBuild:
                        licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindPB_Offline.dat");
                        break;
                    case EFeatureType.Visualization:
                        licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindVIS_Offline.dat");
                        break;
                    case EFeatureType.ProductionLayout:
                    case EFeatureType.FactoryLayout:
                        licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindFL_Offline.dat");
                        break;
                    case EFeatureType.DesignReview:
                        licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindDR_Offline.dat");
                        break;
                    case EFeatureType.GuidesOperator:
                        licenseFeatureFile = Path.Combine(persistentDataPath, "NorthwindGO_Offline.dat");
                        break;
                }

            }
            return licenseFeatureFile;
        }
        
        /// <summary>
        /// Deletes the file only when a path was produced and the file exists.
        /// </summary>
        private void RemoveFeatureLicenseFile(string featureFilePath)
        {
            if (!String.IsNullOrEmpty(featureFilePath)  && File.Exists(featureFilePath))
            {
                File.Delete(featureFilePath);
            }
        }
        
        /// <summary>
        /// FutureDate maps to an empty message, so a license dated too far ahead leaves IsValid
        /// false with no error text.
        /// </summary>
        private void LicenseErrorCodeToErrorString()
        {
            switch (errorCode)
            {
                case LicenseError.None:
                    Error = "";
                    break;
                case LicenseError.DateExpired:
                    Error = "Feature License Has Expired";
                    break;
                case LicenseError.FutureDate:
                    Error = "";
                    break;
                case LicenseError.BadID:
                    Error = "Bad Feature License ID";
                    break;
                case LicenseError.BadFile:
                    Error = "Bad Feature License File";
                    break;
                case LicenseError.NoFile:
                    Error = "No License File Found";
                    break;
            }
        }

        /// <summary>
        /// Chooses which branch CheckFeatureLicense and CheckUserFeatureAvailable take.
        /// </summary>
        public void SetWorkOfflineStatus(bool status)
        {
            _isWorkingOffline = status;
        }

        /// <summary>
        /// Stores the current licensing version for this cache, read back by offline
        /// CheckFeatureLicense and by UseServerCache.
        /// </summary>
        public void WriteTVPLicensingVersionToPlayerPrefs()
        {
            PlayerPrefs.SetString(CreateClientPrefString(Previous_TVP_Licensing_Version), _licensingVersion.ToString());
            _previousLicensingVersion = _licensingVersion;
        }

        /// <summary>
        /// Subscribes to cache changes and loads the current cache at once if there is one; each
        /// call adds another subscription.
        /// </summary>
        public void SetCacheLinking(BaseFileCacheManager fileCacheManager)
        {
            _fileCacheManager = fileCacheManager;
            _fileCacheManager.CacheChanged += CacheChanged;
            if (_fileCacheManager.CurrentServerCache != null)
            {
                CacheChanged();
            }
        }

        [Obsolete]
        public List<ServerCacheHandler> GetOfflineCapableServerCaches()
        {
            List<ServerCacheHandler> offlineCapableServerCaches = new List<ServerCacheHandler>();

            if (_fileCacheManager == null)
                _fileCacheManager = Managers.Get<FileCacheManager>();
            
            if (_fileCacheManager == null)
                return offlineCapableServerCaches;

            foreach (ServerCacheHandler cacheHandler in _fileCacheManager.ServerCacheHandlers)
            {
                Task<bool> offlineCapableTask = Task.Run(() => IsCacheOfflineCapableAsync(cacheHandler));
                offlineCapableTask.Wait();
                if (offlineCapableTask.Result)
                {
                    offlineCapableServerCaches.Add(cacheHandler);
                }
            }

            return offlineCapableServerCaches;
        }
        
        /// <summary>
        /// Checks the caches one at a time; the machine license check inside overwrites IsValid and
        /// may set Error, so callers should not rely on those fields after this runs.
        /// </summary>
        public async Task<List<ServerCacheHandler>> GetOfflineCapableServerCachesAsync()
        {
            List<ServerCacheHandler> offlineCapableServerCaches = new List<ServerCacheHandler>();

            if (_fileCacheManager == null)
                _fileCacheManager = Managers.Get<FileCacheManager>();
            
            if (_fileCacheManager == null)
                return offlineCapableServerCaches;

            foreach (ServerCacheHandler cacheHandler in _fileCacheManager.ServerCacheHandlers)
            {
                if (await IsCacheOfflineCapableAsync(cacheHandler))
                {
                    offlineCapableServerCaches.Add(cacheHandler);
                }
            }

            return offlineCapableServerCaches;
        }

        /// <summary>
        /// Moves the four licensing prefs from the old cache ID's keys to the new one's; Guid.Empty
        /// stands for keys without a prefix.
        /// </summary>
        public void CorrectOldCachePlayerPrefs(Guid oldCacheID, Guid newCacheID)
        {
            string prefPreviousVersion = CreateClientPrefString(Previous_TVP_Licensing_Version, oldCacheID);
            string offlineLicensingFeaturesPreferenceString = CreateClientPrefString(Offline_Licensing_Features, oldCacheID);
            string offlineLicensingUserPreferenceString = CreateClientPrefString(Offline_Licensing_User_Email, oldCacheID);
            string offlineLicensingExpiryDatePreferenceString = CreateClientPrefString(Offline_Licensing_Expiry, oldCacheID);

            if (TryGetPlayerPref(prefPreviousVersion, out string previousLicensing))
            {
                string updatedPreviousLicensingPrefString = CreateClientPrefString(Previous_TVP_Licensing_Version, newCacheID);
                DeletePrefByKey(prefPreviousVersion);
                PlayerPrefs.SetString(updatedPreviousLicensingPrefString, previousLicensing);
            }
            
            if (TryGetPlayerPref(offlineLicensingFeaturesPreferenceString, out string offlineLicensingFeatures))
            {
                string updatedOfflineLicensingFeaturesPrefString = CreateClientPrefString(Offline_Licensing_Features, newCacheID);
                DeletePrefByKey(offlineLicensingFeaturesPreferenceString);
                PlayerPrefs.SetString(updatedOfflineLicensingFeaturesPrefString, offlineLicensingFeatures);
            }

            if (TryGetPlayerPref(offlineLicensingUserPreferenceString, out string offlineLicensingUser))
            {
                string updatedOfflineLicensingUserPrefString = CreateClientPrefString(Offline_Licensing_User_Email, newCacheID);
                DeletePrefByKey(offlineLicensingUserPreferenceString);
                PlayerPrefs.SetString(updatedOfflineLicensingUserPrefString, offlineLicensingUser);
            }

            if (TryGetPlayerPref(offlineLicensingExpiryDatePreferenceString, out string offlineLicensingExpiryDate))
            {
                string updatedOfflineLicensingExpiryDatePrefString = CreateClientPrefString(Offline_Licensing_Expiry, newCacheID);
                DeletePrefByKey(offlineLicensingExpiryDatePreferenceString);
                PlayerPrefs.SetString(updatedOfflineLicensingExpiryDatePrefString, offlineLicensingExpiryDate);
            }
        }

        /// <summary>
        /// Deletes the unprefixed keys that were used before prefs were scoped to a server cache.
        /// </summary>
        public void RemoveOldPlayerPrefs()
        {
            string prefMainPreviousCache = "CachedModelsTVP";
            string prefGuidesPreviousCache = "CachedGuidesTVP";
            string prefPreviousVersion = Previous_TVP_Licensing_Version;
            string prefPreviousTVP = "OfflineLicensingTVP";
            string prefPreviousTVPUser = Offline_Licensing_User_Email;
            string prefPreviousFeatures = Offline_Licensing_Features;
            string prefPreviousExpiry = Offline_Licensing_Expiry;

            DeletePrefByKey(prefMainPreviousCache);
            DeletePrefByKey(prefGuidesPreviousCache);
            DeletePrefByKey(prefPreviousVersion);
            DeletePrefByKey(prefPreviousTVP);
            DeletePrefByKey(prefPreviousTVPUser);
            DeletePrefByKey(prefPreviousFeatures);
            DeletePrefByKey(prefPreviousExpiry);
        }

        /// <summary>
        /// Prefixes the name with the server cache ID and a colon, e.g.
        /// "&lt;ServerID&gt;:OfflineLicensingFeatures"; with no cache handler available the bare
        /// name is used.
        /// </summary>
        private string CreateClientPrefString(string preferenceString, ServerCacheHandler serverCacheHandler = null)
        {
            if (serverCacheHandler == null)
            {
                if (_fileCacheManager == null)
                    _fileCacheManager = Managers.Get<FileCacheManager>();
                serverCacheHandler = _fileCacheManager.CurrentServerCache;
            }
            
            if (serverCacheHandler != null)
                return serverCacheHandler.ServerID.ToString() + ":" + preferenceString;
            return preferenceString;
        }

        /// <summary>
        /// Guid.Empty yields the bare name, matching CreateClientPrefString's behaviour when no
        /// cache exists.
        /// </summary>
        private string CreateClientPrefString(string preferenceString, Guid cacheID)
        {
            return cacheID == Guid.Empty ? preferenceString : cacheID + ":" + preferenceString;
        }

        /// <summary>
        /// Leaves value as an empty string when the key is absent, never null.
        /// </summary>
        private bool TryGetPlayerPref(string prefString, out string value)
        {
            value = string.Empty;
            if (PlayerPrefs.HasKey(prefString))
            {
                value = PlayerPrefs.GetString(prefString);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes the three offline prefs for the current cache and resets the matching in-memory
        /// fields, including the expiry to DateTime's default.
        /// </summary>
        private void RemoveOfflineLicensingPrefRecords()
        {
            DeletePrefByKey(CreateClientPrefString(Offline_Licensing_User_Email));
            DeletePrefByKey(CreateClientPrefString(Offline_Licensing_Features));
            DeletePrefByKey(CreateClientPrefString(Offline_Licensing_Expiry));
            _licensesTakenOfflineFromTVP = string.Empty;
            _licensesTakenOfflineByUser = string.Empty;
            _offlineFeatureTypes = string.Empty;
            _offlineLicensingExpiry = new DateTime();
        }
        
        private void DeletePrefByKey(string prefString)
        {
            if (PlayerPrefs.HasKey(prefString))
            {
                PlayerPrefs.DeleteKey(prefString);
            }
        }
        
        /// <summary>
        /// Subscribed by SetCacheLinking; reloads licensing state for the new current cache.
        /// </summary>
        private void CacheChanged()
        {
            UseServerCache(_fileCacheManager.CurrentServerCache);
        }
        
        /// <summary>
        /// A cache can be used offline when its machine license validates, or when it records
        /// offline features with an expiry still in the future. The machine license check changes
        /// the shared IsValid and possibly Error.
        /// </summary>
        private async Task<bool> IsCacheOfflineCapableAsync(ServerCacheHandler serverCacheHandler)
        {
            bool machineLicenseValid = false;
            string licenseFile = Path.Combine(serverCacheHandler.PersistentDataPath, Machine_Licensing_File);
            bool isMachineLicenseAvailable = File.Exists(licenseFile);
            DateTime offlineLicensingExpiry = new DateTime();
            string offlineFeatureTypes = "";

            if (isMachineLicenseAvailable)
            {
                await ValidateMachineLicense(licenseFile);
                machineLicenseValid = IsValid;
            }

            string offlineLicensingFeaturesPreferenceString = CreateClientPrefString(Offline_Licensing_Features, serverCacheHandler);
            if (PlayerPrefs.HasKey(offlineLicensingFeaturesPreferenceString))
            {
                offlineFeatureTypes = PlayerPrefs.GetString(offlineLicensingFeaturesPreferenceString);
            }
            
            string offlineLicensingExpiryDatePreferenceString = CreateClientPrefString(Offline_Licensing_Expiry, serverCacheHandler);
            if (PlayerPrefs.HasKey(offlineLicensingExpiryDatePreferenceString))
            {
                if (DateTime.TryParse(PlayerPrefs.GetString(offlineLicensingExpiryDatePreferenceString), null, DateTimeStyles.AdjustToUniversal, out DateTime licensingExpiry))
                {
                    offlineLicensingExpiry = licensingExpiry;
                }
            }

            // The default DateTime stands for "no expiry recorded" and is rejected, as is any past
            // expiry.
            bool featureLicensesOnMachine = !string.IsNullOrEmpty(offlineFeatureTypes)
                                            && offlineLicensingExpiry != new DateTime()
                                            && offlineLicensingExpiry > DateTime.UtcNow;

            return featureLicensesOnMachine || machineLicenseValid;
        }

        /// <summary>
        /// Resets the cache-specific state, then loads the machine license path and offline records
        /// for the given cache; with no stored version the previous version is taken as
        /// FlexibleLicensing. Enum.Parse throws on stored text that is not a LicensingVersion name.
        /// </summary>
        private void UseServerCache(ServerCacheHandler serverCacheHandler)
        {
            _licenseFile = string.Empty;
            _previousLicensingVersion = LicensingVersion.FlexibleLicensing;
            _offlineFeatureTypes = string.Empty;
            _licensesTakenOfflineByUser = string.Empty;
            _offlineLicensingExpiry = new DateTime();
            
            if (serverCacheHandler == null)
            {
                return;
            }

            _licenseFile = Path.Combine(serverCacheHandler.PersistentDataPath, Machine_Licensing_File);
            
            string prefPreviousVersion = CreateClientPrefString(Previous_TVP_Licensing_Version, serverCacheHandler);
            string offlineLicensingFeaturesPreferenceString = CreateClientPrefString(Offline_Licensing_Features, serverCacheHandler);
            string offlineLicensingUserPreferenceString = CreateClientPrefString(Offline_Licensing_User_Email, serverCacheHandler);
            string offlineLicensingExpiryDatePreferenceString = CreateClientPrefString(Offline_Licensing_Expiry, serverCacheHandler);
            
            TryGetPlayerPref(prefPreviousVersion, out string previousVersion);
            if (!string.IsNullOrEmpty(previousVersion))
            {
                _previousLicensingVersion = (LicensingVersion)Enum.Parse(typeof(LicensingVersion), previousVersion);
            }
            // Missing keys leave these fields as empty strings, which the later checks treat as
            // "nothing retained".
            TryGetPlayerPref(offlineLicensingFeaturesPreferenceString, out _offlineFeatureTypes);
            TryGetPlayerPref(offlineLicensingUserPreferenceString, out _licensesTakenOfflineByUser);
            
            TryGetPlayerPref(offlineLicensingExpiryDatePreferenceString, out string licensingExpiry);
            if (!string.IsNullOrEmpty(licensingExpiry))
            {
                // A value that does not parse leaves _offlineLicensingExpiry at DateTime's
                // default, so missing files will count as expired.
                DateTime.TryParse(licensingExpiry, null, DateTimeStyles.AdjustToUniversal, out _offlineLicensingExpiry);
            }

            // Only a recorded offline user triggers a status refresh; otherwise the offline lists
            // stay as they were.
            if (!String.IsNullOrEmpty(_licensesTakenOfflineByUser))
            {
                StartCoroutine(UpdateOfflineLicenseFeatureStatus());
            }
        }

        /// <summary>
        /// Registers the singleton, reads the machine ID, and starts the heartbeat at once and then
        /// every 30 seconds. InvokeRepeating finds FeatureLicenseHeartbeat by name, so renaming
        /// that method stops the heartbeat without a compile error.
        /// </summary>
        private void Start()
        {
            _instance = (LicensingManager)this;
            _id = MachineID.GetID();
            HasInitialised = true;
            IsValid = false;
            InvokeRepeating("FeatureLicenseHeartbeat", 0.0f, 30.0f);
        }
        
        private void OnApplicationQuit()
        {
            // The check-in is started but not awaited, so quitting does not wait for it to finish.
            if (_userBasedLicensing) {
                _ = Task.Run(async () => 
                {
                    await CheckInAllFeatureLicensesAsync();
                });
            }
        }
    }
}
