/*
 * Forwards its serialized KeyCode to the callback registered through SetCallback each time
 * OnButtonPress runs; before registration a press does nothing.
 */
using System;
using UnityEngine;

namespace XR.Keyboard
{
	public class BaseControlViewModel : MonoBehaviour
	{
		[SerializeField]
		private KeyCode keyCode;

		private Action<KeyCode> _buttonPress;
		
		public void SetCallback(Action<KeyCode> buttonPress)
		{
			_buttonPress = buttonPress;
		}

		public void OnButtonPress()
		{
			_buttonPress?.Invoke(keyCode);
		}
	}
}
