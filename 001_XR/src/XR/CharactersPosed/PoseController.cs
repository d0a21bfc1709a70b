/*
 * Initialises the pose as the base does, then binds the UI manager to this controller.
 */
namespace XR.CharactersPosed
{
	public class PoseController : PoseControllerBase
	{
		public override void Initialise(int initialPose)
		{
			base.Initialise(initialPose);
			_uiManager.Initialise(this);
		}
	}
}
