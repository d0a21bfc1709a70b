/*
 * Describes controller handedness, input channels, priority and which hand visual shows; each enum
 * pins Unknown to 0, so an unset field reads as Unknown.
 */
namespace Solrelia.OpenXR
{
	public enum ControllerHandedness
	{
		Unknown = 0,
		Left = 1,
		Right = 2
	}

	public enum ControllerInputType
	{
		Unknown             = 0,
		Position            = 1,
		Rotation            = 2,
		Thumbstick          = 3,
		ThumbstickPress     = 4,
		ThumbstickTouch     = 5,
		Trigger             = 6,
		Grip                = 7,
		MenuButton          = 8,
		RotateButton        = 9,
	}

	public enum ControllerPriority
	{
		Unknown  = 0,
		Primary  = 1,
		Secondary = 2,
	}

	public enum HandVisualsDisplay
	{
		Unknown = 0,
		Controller = 1,
		Hand = 2,
		Tool = 3,
	}
}
