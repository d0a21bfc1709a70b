/*
 * Concrete BaseFaceCamera component that adds no members of its own.
 */
using UnityEngine;

namespace XR.General
{
	public class FaceCamera : BaseFaceCamera
	{}
}
