using System;
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using XR.External;

namespace XR.Animation
{
	/// <summary>
	/// Acts as the data transfer layer between supported animation systems and the animation manager.
	/// </summary>
	public interface IAnimationController
	{
		/// <summary>
		/// Used for naming the controller during setup.
		/// </summary>
		string AnimationName { get; }

		/// <summary>
		/// UI classes can be notified of a frame progression change by subscribing to this action.
		/// </summary>
		Action AnimationFrameChanged { get; set; }
		/// <summary>
		/// UI classes can be notified of a frameset progression change by subscribing to this action.
		/// </summary>
		Action<int> AnimationFramesetChanged { get; set; }
		/// <summary>
		/// UI classes can be notified of a looping change by subscribing to this action.
		/// </summary>
		Action<bool> AnimationLoopEnabledChanged { get; set; }
		/// <summary>
		/// UI classes can be notified of a playback mode change by subscribing to this action.
		/// </summary>
		Action<AnimationPlaybackMode> AnimationPlaybackModeChanged { get; set; }
		/// <summary>
		/// UI classes can be notified of a playback ready state change by subscribing to this action.
		/// </summary>
		Action<bool> AnimationPlaybackReadyStateChanged { get; set; }

		/// <summary>
		/// The AnimationVM is a collection of information relevant to the UI
		/// about all the actions. Use the AnimationController to access changes in this livestate.
		/// </summary>
		AnimationViewModel AnimationVM { get; }

		/// <summary>
		/// The display name of the model associated with this animation.
		/// </summary>
		string ModelDisplayName { get; }
	}
}
