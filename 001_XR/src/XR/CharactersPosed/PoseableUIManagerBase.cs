/*
 * Shows the pose panel only to the host. In a network session it follows presenter-state changes;
 * without a network client the user counts as host. It also switches between the minimized and
 * maximized views and deletes the posed component through LayoutBehaviour.
 */
using UnityEngine;
using UnityEngine.Serialization;
using XR.MultiUserClient;
using XR.ProductionLayout;

namespace XR.CharactersPosed
{
	public class PoseableUIManagerBase : MonoBehaviour
	{
		[SerializeField]
		[FormerlySerializedAs("poseableUI")]
		protected GameObject _poseableUI;
		[SerializeField]
		[FormerlySerializedAs("maximizedPoseableUI")]
		private GameObject _maximizedPoseableUI;
		[SerializeField]
		[FormerlySerializedAs("minimizedPoseableUI")]
		private GameObject _minimizedPoseableUI;

		protected PoseController _poseController;
		private bool _isHost;
		private bool _inSession;

		/// <summary>
		/// Exactly one of the two views is active after this call.
		/// </summary>
		public void SetUIVisibilityState(bool maximize)
		{
			_minimizedPoseableUI.SetActive(!maximize);
			_maximizedPoseableUI.SetActive(maximize);
		}

		public void DeletePoseableModel()
		{
			LayoutBehaviour.Instance.DeleteComponentByInstance(_poseController.ComponentInstance, true, false);
		}

		private void HostChanged(bool isHost)
		{
			_isHost = isHost;
			_poseableUI.SetActive(_isHost);
		}

		/// <summary>
		/// Must run before DeletePoseableModel, which uses _poseController.
		/// </summary>
		protected void InitialiseController(PoseController poseController)
		{
			_poseController = poseController;

			if (BaseNetworkClientMain.Instance != null)
			{
				_inSession = true;
				HostChanged(BaseNetworkClientMain.Instance.IsPresenter);
				BaseNetworkClientMain.Instance.OnPresenterStateChange += HostChanged;
				return;
			}

			HostChanged(true);
		}

		/// <summary>
		/// _inSession is set only when the handler was subscribed, so unsubscribing is skipped
		/// otherwise.
		/// </summary>
		protected virtual void OnDestroy()
		{
			if (_inSession)
			{
				BaseNetworkClientMain.Instance.OnPresenterStateChange -= HostChanged;
			}
		}
	}
}
