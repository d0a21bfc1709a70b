using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using XR.Utility;

namespace XR.External
{
    /// <summary>
    ///     Wrapper class to manage Preferences retrieved from the server.
    ///     Examples:
    ///     Need to check if Verbose Debugging has been enabled/disabled
    /// </summary>
    public abstract class BasePreferenceManager
    {
        #region Level Keys

        /// <summary>
        /// These strings are the preference names the server sends, matched exactly and
        /// case-sensitively by the dictionary lookups below, so renaming one silently reverts its
        /// feature to the default.
        /// </summary>
        private const string DEBUG_MODE = "VerboseDebug";
        private const string WORLD_AXIS = "WorldAxis";
        private const string FRAME_RATE = "FrameRate";
        private const string DISABLE_SINGLE_USER = "DisableSingleUser";
        private const string LASER_PREFERENCE = "ShowFullLaser";
        private const string MENU_ROW_PERSISTENCE = "MenuRowPersistence";
        private const string LOAD_LAYOUT_EXP_DEFAULT = "LoadLayoutExpByDefault";
        private const string SET_LAYOUT_GLOBAL_POSITIONS = "SetLayoutGlobalPositions";
        private const string ENABLE_UNGROUP_STRUCTURE = "EnableUngroupStructure";
        private const string MAXIMISE_COLLABORATION_BOUNDS = "MaximiseCollaborationBounds";
        private const string CLIENT_POINTER_DEFAULT = "ClientPointerDefault";
        private const string TOOLS = "Tools";
        private const string MANIPULATION_BOX = "ShowManipulationBox";
        private const string ENABLE_CHECKLISTS = "EnableChecklists";
        private const string GUIDES_SUPPORT = "GuidesSupport";
        /// <summary>
        /// Kept alongside GUIDES_SUPPORT so that either spelling on the server turns guides on.
        /// </summary>
        private const string GUIDES_SUPPORT_OLD = "Guides_Support";
        private const string PRESENTER_VIEW = "EnablePresenterViewLegacy";
        private const string ENABLE_TEXT_DICTATION = "EnableTextDictation";
        private const string ALLOW_WORLD_SCENES_IN_COLLABORATION = "AllowScenesInCollaboration";
        private const string IGNORE_MATERIAL_SPECULAR = "AlternativeMaterialProcessing";
        private const string INCLUDE_VIEW_MENU = "IncludeViewMenu";
        private const string ENABLE_POSITION_DEBUG = "EnablePositionDebug";
        private const string COMMENTS_SAVE_LAYOUT = "CommentsForceLayoutSaves";
        private const string DETAILED_PRODUCT_STRUCTURE = "ShowDetailedProductStructure";
        /// <summary>
        /// Public so callers can query this key directly through HasEntry or EntryValue.
        /// </summary>
        public const string USE_PAGED_MODEL_LISTING = "UsePagedModelListing";
        private const string MODEL_LISTING_CUSTOM_TIMEOUT_SECONDS = "ModelListingWebCallTimeoutSeconds";
        private const string USE_LEGACY_ALIGNMENT_BEHAVIOUR = "UseLegacyAlignmentBehaviour";
        private const string UNLOCK_COMPONENT_QUESTION_PROMPT = "UnlockComponentQuestionPrompt";
        public const string DEFAULT_HIGHLIGHT_COLOUR = "DefaultHighlightColor";
        private const string UNCAP_SHAPED_LINES_LENGTH = "UncapShapedLinesLength";
        private const string PANORAMIC_IMAGE_ENABLE = "EnablePanoramicImages";

        #endregion

        // Raised when preferences have been fully loaded or cleared.
        public event Action OnPreferencesChanged;

        // Indicates whether preferences are currently being retrieved.
        public bool IsProcessing { get; private set; }

        /// <summary>
        ///     Not currently supported on the client.
        /// </summary>
        public bool IsSingleUserDisabled => IsTrue(DISABLE_SINGLE_USER);

        // Returns true if verbose debugging has been enabled.
        public bool IsVerboseDebug => IsTrue(DEBUG_MODE);

        // Indicates whether the frame rate should be displayed.
        public bool IsFrameRateEnabled => BoolValue(FRAME_RATE);

        // Indicates whether the world axis lines should be displayed.
        public bool HasWorldAxis => BoolValue(WORLD_AXIS, true);

        // Indicates whether the full laser pointer visualization should be shown.
        public bool ShowFullLaserPointer => BoolValue(LASER_PREFERENCE, true);

        // Indicates whether menu rows persist between sessions.
        public bool PersistentMenuRowsEnabled => BoolValue(MENU_ROW_PERSISTENCE);

        // Indicates whether the layout experience should be selected by default.
        public bool SelectLayoutAsInitial => BoolValue(LOAD_LAYOUT_EXP_DEFAULT);

        // Indicates whether layout global positions should be applied.
        public bool SetLayoutGlobalPositions => BoolValue(SET_LAYOUT_GLOBAL_POSITIONS);

        // Indicates whether scenery bounds should be hidden in the application.
        public bool IsHideSceneryBounds => BoolValue("HideSceneryBounds");

        // Indicates whether ungroup structure functionality is available.
        public bool EnableUngroupStructure => BoolValue(ENABLE_UNGROUP_STRUCTURE);

        // Indicates whether collaboration bounds should be maximized.
        public bool MaximiseCollaborationBounds => BoolValue(MAXIMISE_COLLABORATION_BOUNDS);

        // Indicates whether the tools feature is enabled.
        public bool ToolsEnabled => BoolValue(TOOLS);

        // Indicates whether guides support is enabled (new or old key).
        public bool GuidesSupport => BoolValue(GUIDES_SUPPORT) || BoolValue(GUIDES_SUPPORT_OLD);

        // Indicates whether the client pointer is enabled by default.
        public bool ClientPointerEnabled => BoolValue(CLIENT_POINTER_DEFAULT, true);

        // Indicates whether the manipulation box should be shown.
        public bool ShowManipulationBox => BoolValue(MANIPULATION_BOX, true);

        // Indicates whether checklists are enabled.
        public bool EnableChecklists => BoolValue(ENABLE_CHECKLISTS);

        // Indicates whether the legacy presenter view is enabled.
        public bool EnablePresenterView => BoolValue(PRESENTER_VIEW);

        // Indicates whether text dictation is supported.
        public bool EnableTextDictation => false;

        // Indicates whether world scenes may be used in collaboration sessions.
        public bool AllowWorldScenesInCollaboration => BoolValue(ALLOW_WORLD_SCENES_IN_COLLABORATION);

        // Indicates whether alternative material processing (ignore specular) is enabled.
        public bool IgnoreMaterialSpecular => BoolValue(IGNORE_MATERIAL_SPECULAR);

        // Indicates whether the Views menu should be included.
        public bool EnableViewsMenu => BoolValue(INCLUDE_VIEW_MENU, true);

        // Indicates whether position debugging functionality is enabled.
        public bool EnablePositionDebug => BoolValue(ENABLE_POSITION_DEBUG);

        // Indicates whether comments should force layout saves.
        public bool CommentsSaveLayout => BoolValue(COMMENTS_SAVE_LAYOUT);

        // Indicates whether detailed product structure should be displayed.
        public bool ShowDetailedProductStructure => BoolValue(DETAILED_PRODUCT_STRUCTURE);

        // The timeout (in seconds) for model listing calls.
        public int ModelListingTimeoutSeconds => (int)FloatValue(MODEL_LISTING_CUSTOM_TIMEOUT_SECONDS);

        // Indicates whether legacy alignment behaviour should be used.
        public bool UseLegacyAlignmentBehaviour => BoolValue(USE_LEGACY_ALIGNMENT_BEHAVIOUR);

        // Indicates whether paged model listing is enabled (requires the web client to be enabled too).
        public bool UsePagedModelListing => WebClientManager.Instance.IsEnabled && BoolValue(USE_PAGED_MODEL_LISTING);

        // Indicates whether the unlock component question prompt should be shown.
        public bool UnlockComponentQuestionPrompt => BoolValue(UNLOCK_COMPONENT_QUESTION_PROMPT);

        // The default highlight colour, if any.
        public Color? DefaultHighlightColour => ColourValue(DEFAULT_HIGHLIGHT_COLOUR);

        // Indicates whether shaped lines should have an uncapped length.
        public bool UncapShapedLinesLength => BoolValue(UNCAP_SHAPED_LINES_LENGTH);

        // Indicates whether panoramic image capture is enabled.
        public bool PanoramicImagesEnabled => BoolValue(PANORAMIC_IMAGE_ENABLE);

        /// <summary>
        ///     Retrieves preferences from the server.
        /// </summary>
        public void BeginRefresh()
        {
            // Only one refresh runs at a time; a call made while a request is in flight is ignored
            // rather than queued.
            if (!IsProcessing)
            {
                IsProcessing = true;
                // The request runs on a thread-pool thread, so OnPreferencesChanged is raised off
                // the Unity main thread and handlers must not touch Unity objects directly.
                Task.Run(async () => await RequestPreferencesAsync());
            }
        }

        /// <summary>
        ///     This is a check to see if the preferenceName has been stored.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        public bool HasEntry(string preferenceName)
        {
            lock (_preferences)
            {
                return _preferences.ContainsKey(preferenceName);
            }
        }

        /// <summary>
        ///     This method will check if the value of preference is true/false, if it is true, it returns true.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        public bool IsTrue(string preferenceName)
        {
            // A missing key or a value that is not "true"/"false" (case-insensitive) counts as
            // false.
            lock (_preferences)
            {
                return _preferences.ContainsKey(preferenceName) && bool.TryParse(_preferences[preferenceName], out var preferenceBool) && preferenceBool;
            }
        }

        /// <summary>
        ///     This is a check to see if value of preference.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        public string EntryValue(string preferenceName)
        {
            lock (_preferences)
            {
                if (!_preferences.ContainsKey(preferenceName))
                {
                    return null;
                }

                return _preferences[preferenceName];
            }
        }

        private async Task RequestPreferencesAsync()
        {
            try
            {
                // Cleared before the request, so until it finishes every preference reads as its
                // default. The dictionary is read and written from different threads meanwhile, so
                // every access takes its lock.
                lock (_preferences)
                {
                    _preferences.Clear();
                }

                var (preferences, error) = await WebClientManager.Instance.GetPreferencesAsync();
                LastError = error;
                if (preferences != null)
                {
                    lock (_preferences)
                    {
                        foreach (var preference in preferences)
                        {
                            // TryAdd keeps the first value when the server sends the same name twice.
                            _preferences.TryAdd(preference.Name, preference.Value);
                        }
                    }

                    // Verbose mode is switched only after all values are stored, since it reads
                    // the new DEBUG_MODE value.
                    VerboseDebug.SetVerboseMode(IsVerboseDebug);
                    VerboseDebug.Log($"[Preferences] Obtained {_preferences.Count} Client Preferences");
                }
                else
                {
                    VerboseDebug.Log("[Preferences] No Client Preferences are available");
                }
            }
            catch (Exception e)
            {
                // An exception leaves the preferences empty or partly filled; the event below
                // still fires.
                LastError = $"Exception: {e.Message}";
            }
            finally
            {
                IsProcessing = false;
            }

            // Raised after IsProcessing is reset, so a handler may call BeginRefresh again.
            OnPreferencesChanged?.Invoke();
        }

        // Stores preferences retrieved from the server.
        private readonly Dictionary<string, string> _preferences = new Dictionary<string, string>();

        // Returns the last error message, if any.
        public string LastError { get; private set; }

        /// <summary>
        ///     Get the bool value of a preference. Revert to default value if not found or invalid.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        protected bool BoolValue(string preferenceName, bool defaultValue = false)
        {
            // Unparseable values fall back to the default, so "yes" or "1" for a default-true key
            // still reads as true.
            lock (_preferences)
            {
                return _preferences.ContainsKey(preferenceName) && bool.TryParse(_preferences[preferenceName], out var boolValue) ? boolValue : defaultValue;
            }
        }

        /// <summary>
        ///     Get the float value of a preference. Revert to default value if not found or invalid.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        protected float FloatValue(string preferenceName, float defaultValue = 0.0f)
        {
            // float.TryParse uses the current culture, so "2.5" may fail to parse where the
            // decimal separator is a comma.
            lock (_preferences)
            {
                return _preferences.ContainsKey(preferenceName) && float.TryParse(_preferences[preferenceName], out var floatValue) ? floatValue : defaultValue;
            }
        }

        /// <summary>
        ///     Get the string value of a preference. Revert to default value if not found.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        protected string StringValue(string preferenceName, string defaultValue = null)
        {
            lock (_preferences)
            {
                return !_preferences.TryGetValue(preferenceName, out var stringValue) ? defaultValue : stringValue;
            }
        }

        /// <summary>
        ///     Get the colour value of a preference. Revert to default value if not found or invalid.
        /// </summary>
        /// <param name="preferenceName"></param>
        /// <returns></returns>
        protected Color? ColourValue(string preferenceName, Color? defaultValue = null)
        {
            var colourValue = defaultValue;
            string colourString = null;
            lock (_preferences)
            {
                if (_preferences.ContainsKey(preferenceName))
                {
                    colourString = _preferences[preferenceName];
                }
            }

            if (colourString != null)
            {
                // A leading '#' is added so both "FF0000" and "#FF0000" are accepted, as
                // TryParseHtmlString expects HTML colour syntax.
                if (!colourString.StartsWith("#"))
                {
                    colourString = "#" + colourString;
                }

                // If parsing fails, the default passed in is kept.
                if (ColorUtility.TryParseHtmlString(colourString, out var newColour))
                {
                    colourValue = newColour;
                }
            }

            return colourValue;
        }
    }
}
