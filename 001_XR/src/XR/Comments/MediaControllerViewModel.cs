using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using XR.Utility;
using UnityEngine.Serialization;
  
namespace XR.Comments
{
	/// <summary>
	/// Binds the shared media controller logic to a Unity UI slider.
	/// </summary>
	public abstract class MediaControllerViewModel : BaseMediaControllerViewModel
	{
		/// <summary>
		/// Keeps the old field name so existing scenes and prefabs stay wired.
		/// </summary>
		[FormerlySerializedAs("positionSlider")] [SerializeField]
		private Slider _positionSlider;

		/// <summary>
		/// Set the value of the position slider.
		/// </summary>
		/// <param name="value">The slider value.</param>
		protected override void SetSlider(float value)
		{
			_positionSlider.value = value;
		}
	}
}
