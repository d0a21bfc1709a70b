/*
 * Lists the settings control kinds and graphics options, each with a number set by hand.
 */
namespace Solrelia.GraphicsSettings
{
	public enum GraphicsSettingsInterfaceControlTypeEnum
	{
		Unknown = 0,
		Toggle = 1,
		Slider = 2,
		Selection = 3
	}

	public enum GraphicsSettingsInterfaceOptionTypeEnum
	{
		Unknown = 0,
		Preset = 1,
		AntiAliasing = 2,
		SmallMeshScreenPercentage = 3,
		UseShadows = 4,
		ShadowDistance = 5,
		UseSoftShadows = 6,
		SoftShadowsQuality = 7,
		/// <summary>
		/// The explicit numbers keep each option's stored value fixed whatever the member order; 8
		/// to 99 and 102 to 199 hold no member.
		/// </summary>
		UseVsync = 100,
		MaxFrameRate = 101,
		EyeTextureResolutionScale = 200
	}
}
