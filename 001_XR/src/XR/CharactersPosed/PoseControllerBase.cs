/*
 * Controls a posable character's pose. The Animator's "PoseIndex" integer selects the pose, the
 * linked layout component stores the index as a string, and the UI dropdown is kept in step.
 * Initialise runs once: it looks up the layout data by instance id and the layout action listener,
 * then applies the initial pose. ChangePose ignores the current index; otherwise it applies the
 * new pose and, when this client is the presenter, sends the change through the listener.
 */
using UnityEngine;
using XR.MultiUserClient;
using XR.ProductionLayout;

namespace XR.CharactersPosed
{
	public class PoseControllerBase : MonoBehaviour
	{
		[SerializeField]
		protected PoseableUIManager _uiManager;
		[SerializeField]
		private Animator animator;

		private bool _hasInitialised;
		private int _currentPoseIndex;
		private ILayoutActionListener _layoutActionListener;
		private LayoutComponentPoseable _linkedLayoutComponent;
		private ComponentInstance _componentInstance;

		/// <summary>
		/// Found on the first read by searching from the parent upward, then cached.
		/// </summary>
		public ComponentInstance ComponentInstance
		{
			get
			{
				if (_componentInstance == null)
				{
					_componentInstance = transform.parent.GetComponentInParent<ComponentInstance>();
				}

				return _componentInstance;
			}
		}

		/// <summary>
		/// A second call logs a warning and returns without changing anything.
		/// </summary>
		public virtual void Initialise(int initialPose)
		{
			if (_hasInitialised)
			{
				Debug.LogWarning("PoseController has already initialised");
				return;
			}

			_linkedLayoutComponent = BaseComponentManagerBase.Instance.GetLayoutDataById(ComponentInstance.InstanceId) as LayoutComponentPoseable;
			_layoutActionListener = ApplicationManager.Instance.LayoutActionListener;
			ChangePose(initialPose);
			_hasInitialised = true;
		}

		/// <summary>
		/// Updates the animator, the layout data and the dropdown; sends nothing over the network.
		/// </summary>
		public virtual void SetPose(int index)
		{
			animator.SetInteger("PoseIndex", index);
			_linkedLayoutComponent.Pose = index.ToString();
			_uiManager.EnsureCorrectDropdownItem(index);
		}

		public void ChangePose(int index)
		{
			// _currentPoseIndex starts at 0, so a request for pose 0 before any other change
			// returns here without touching the animator.
			if (_currentPoseIndex == index)
			{
				return;
			}

			_currentPoseIndex = index;
			SetPose(_currentPoseIndex);

			// Only the presenter forwards the change; other clients apply it locally only.
			if (_layoutActionListener != null && BaseNetworkClientMain.Instance.IsPresenter)
			{
				_layoutActionListener.PoseablePoseChange(ComponentInstance.InstanceId, _currentPoseIndex);
			}
		}
	}
}
