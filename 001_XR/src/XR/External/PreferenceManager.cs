/*
 * Exposes named settings through one shared instance as typed properties, each calling the base
 * class lookup on every read.
 */
namespace XR.External
{
	public class PreferenceManager : BasePreferenceManager
	{
		/// <summary>
		/// Created when the class is first used and shared by all callers.
		/// </summary>
		public static readonly PreferenceManager Instance = new PreferenceManager();

		// Preference Keys
		private const string DESKTOP_MIRRORING_DEPRECATED = "EnableDesktopMirror";
		/// <summary>
		/// The deprecated keys are still read: each mirroring property below is true when either
		/// the current key or the older key is set.
		/// </summary>
		private const string DESKTOP_MIRRORING = "EnableDesktopMirroring";
		private const string APPLICATION_MIRRORING_DEPRECATED = "EnableUnRestrictedApplicationMirror";
		private const string APPLICATION_MIRRORING = "EnableApplicationMirroring";
		private const string PANORAMIC_IMAGE_ENABLE = "EnablePanoramicImages";
		private const string CINTOO_SUPPORT = "CintooSupport";
		private const string CINTOO_URL = "CintooURL";
		private const string CINTOO_LAYOUT_OFFSET = "CintooLayoutOffset";
		private const string CINTOO_LOAD_ALL_WORKZONES = "CintooLoadAllWorkzones";
		private const string GUIDES_LABELS = "EnableGuideLabels";
		private const string LAYOUT_HANDS = "EnableLayoutHands";
		private const string ENABLE_SWAP_COMPONENT = "EnableSwapComponent";
		private const string ENABLE_DYNAMIC_WALLS = "EnableDynamicWalls";
		private const string SHOW_360_VIEWER_LISTING_BY_DEFAULT = "Show360ViewerListingByDefault";
		private const string CUSTOM_MAX_BOUNDS = "CustomMaxBounds";
		private const string PREVENT_COMPONENT_SPLIT = "PreventComponentSplit";

		public bool IsDesktopMirroringEnabled => BoolValue(DESKTOP_MIRRORING) || BoolValue(DESKTOP_MIRRORING_DEPRECATED);
		public bool IsApplicationMirroringEnabled => BoolValue(APPLICATION_MIRRORING) || BoolValue(APPLICATION_MIRRORING_DEPRECATED);
		public bool IsLayoutHandEnabled => BoolValue(LAYOUT_HANDS);
		/// <summary>
		/// This key is a literal rather than one of the constants above, and null is passed as the
		/// second argument, as for CintooURL.
		/// </summary>
		public string ClientPointerDamping => StringValue("PointerDamping", null);
		public bool GuidesLabelsEnabled => BoolValue(GUIDES_LABELS);
		public bool PanoramicImagesEnabled => BoolValue(PANORAMIC_IMAGE_ENABLE);
		public bool CintooSupportEnabled => BoolValue(CINTOO_SUPPORT);
		public string CintooURL => StringValue(CINTOO_URL, null);
		public bool CintooLayoutOffsetEnabled => BoolValue(CINTOO_LAYOUT_OFFSET);
		/// <summary>
		/// This flag and Show360ViewerListingByDefault pass true as a second argument to BoolValue,
		/// unlike the other flags.
		/// </summary>
		public bool CintooLoadAllWorkzonesEnabled => BoolValue(CINTOO_LOAD_ALL_WORKZONES, true);
		public bool EnableSwapComponent => BoolValue(ENABLE_SWAP_COMPONENT);
		public bool EnableDynamicWalls => BoolValue(ENABLE_DYNAMIC_WALLS);
		public bool Show360ViewerListingByDefault => BoolValue(SHOW_360_VIEWER_LISTING_BY_DEFAULT, true);
		/// <summary>
		/// The only setting here read through FloatValue.
		/// </summary>
		public float CustomMaxBoundsValue => FloatValue(CUSTOM_MAX_BOUNDS);
		public bool PreventComponentSplit => BoolValue(PREVENT_COMPONENT_SPLIT);
	}
}
