using System;
using UnityEngine;
using UnityEngine.Events;

namespace XR.General
{
	public class ProgressPanelViewModel : BaseProgressPanelViewModel
	{
		[SerializeField]
		private UnityEvent _panelShowCallback;
		
		/// <summary>
		/// Shows progress panel instance
		/// </summary>
		/// <param name="message">Message to display with progress panel</param>
		/// <param name="cancelCallback">Callback triggered upon cancellation by user</param>
		/// <param name="forceActiveRecursively">Forcibly sets all gameObjects to active from parent down to this script's gameObject</param>
		public override void ShowProgress(string message, Action cancelCallback = null, bool forceActiveRecursively = true)
		{
			// The callback fires after the base has shown the progress panel.
			base.ShowProgress(message, cancelCallback, forceActiveRecursively);
			_panelShowCallback?.Invoke();
		}

		/// <summary>
		/// Cancel current progress panel instance
		/// </summary>
		public override void Cancel()
		{
			base.Cancel();
			// Cancelling clears the hover flag on every active ray, because the panel may close
			// before an exit event clears it.
			foreach (var gazeRayHandler in Solrelia.OpenXR.GazeManager.Instance.GetActiveRayHandlers())
			{
				gazeRayHandler.IsHoveredOverInactiveGestureUIOverride = false;
			}
		}
	}
}
