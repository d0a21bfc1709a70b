/*
 * Lets any object hand out its OutlineExt through one property.
 */
namespace TS_Outlines
{
	public interface IOutlinable
	{
		OutlineExt Outline { get; }
	}
}
