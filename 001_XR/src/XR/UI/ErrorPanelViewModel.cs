using UnityEngine;
using UnityEngine.Events;
using XR.Utility;

namespace XR.General
{
	public class ErrorPanelViewModel : BaseErrorPanelViewModel
	{
		[SerializeField]
		private UnityEvent _panelShowCallback;
		
		/// <summary>
		/// Shows the error panel and sets the title and message with specified parameters
		/// </summary>
		/// <param name="title">Title</param>
		/// <param name="message">Message</param>
		/// <param name="forceActiveRecursively">Forcibly sets all gameObjects to active from parent down to this script's gameObject</param>
		public override void ShowError(string title, string message, bool forceActiveRecursively = true)
		{
			// The callback fires after the base has shown the panel, so listeners see it
			// populated.
			base.ShowError(title, message, forceActiveRecursively);
			_panelShowCallback?.Invoke();
		}

		public override void Close()
		{
			base.Close();
			// After closing, the parents that were activated for showing are deactivated again.
			gameObject.DeactivateParentHierarchy();
		}
	}
}
