using UnityEngine;

namespace XR.General
{
	/// <summary>
	/// Contains global material references to use to communicate with shaders
	/// </summary>
	public class GlobalMaterialsManager : BaseGlobalMaterialsManager
	{
		/// <summary>
		/// Shared material references, assigned in the inspector.
		/// </summary>
		[SerializeField] public Material HiddenMat;

		[Header("Curves")] 
		[SerializeField] public AnimationCurve PulseCurve;
	}
}
