/*
 * Shows the message through the base panel first, then invokes the inspector-assigned callback.
 */
using UnityEngine;
using UnityEngine.Events;

namespace XR.General
{
	public class MessagePanelViewModel : BaseMessagePanelViewModel
	{
		[SerializeField]
		private UnityEvent _panelShowCallback;
		
		public override void ShowMessage(string title, string message)
		{
			base.ShowMessage(title, message);
			_panelShowCallback?.Invoke();
		}
	}
}
