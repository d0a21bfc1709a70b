/*
 * Six axis-aligned view directions onto a CAD model.
 */
namespace XR.CADModel
{
	public enum ViewDirection
	{
		Front,
		Back,
		Left,
		Right,
		Top,
		Bottom
	}
}
