using UnityEngine;

namespace XR.UI
{
	/// <summary>
	/// All of the behaviour comes from BaseFaceCamera.
	/// </summary>
	public class FaceCamera : BaseFaceCamera
	{}
}
