/*
 * Playback view for video comments. Show prepares the player only when the file exists, and
 * SetInterfaceState maps each display state onto the overlay, hover menu and toggle before base
 * handling.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Video;
using UnityEngine.UI;
using Solrelia.InteractionMenu;
using XR.General;

namespace XR.Comments
{
	public class VideoPlaybackViewModel : BaseVideoPlaybackViewModel
	{
		[SerializeField]
		private GameObject _initialPlayOverlay;

		[SerializeField]
		private EnableOtherOnHover _playbackHoverMenu;

		[SerializeField]
		private Toggle _playPauseToggle;

		public override void Show(string fileName)
		{
			base.Show(fileName);
			
			if (File.Exists(fileName))
			{
				_videoPlayer.Prepare();
			}
		}

		protected override void SetInterfaceState(DisplayState state)
		{
			// The overlay shows before first play and after completion, and the hover menu shows
			// only while playing or paused. While paused, hover response is muted and the menu's
			// objects are forced on. The toggle is on whenever playback is not running.
			_initialPlayOverlay.SetActive(state == DisplayState.WaitingForInitialPlay || state == DisplayState.PlaybackComplete);

			_playbackHoverMenu.gameObject.SetActive(state == DisplayState.Playing ||
			                                        state == DisplayState.Paused);

			_playbackHoverMenu.MuteHoverOverResponse = state == DisplayState.Paused;

			if (state == DisplayState.Paused)
			{
				_playbackHoverMenu.SetManagedObjectsStates(true);
			}

			if(_playPauseToggle != null)
				_playPauseToggle.isOn = state != DisplayState.Playing;

			base.SetInterfaceState(state);
		}
	}
}
