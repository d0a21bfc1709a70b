/*
 * List entry for inviting a user. Show binds a profile and the toggle state, and toggling relays
 * that profile and the new state through Toggled.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using XR.External;
using XR.Utility;

namespace XR.MultiUserClient
{
	[RequireComponent(typeof(Image))]
	public class UserButtonViewModel : MonoBehaviour
	{
		[SerializeField]
		private Toggle inviteToggle;
		[SerializeField]
		private TextMeshProUGUI userNameText;
		[SerializeField]
		private TextMeshProUGUI emailText;
		private UserProfile _userName;

		/// <summary>
		/// Subscribers get the profile bound by the last Show.
		/// </summary>
		public Action<UserProfile, bool> Toggled;

		public void ToggleInvite(bool isOn)
		{
			Toggled?.Invoke(_userName, isOn);
		}

		public void Show(UserProfile userName, bool isOn)
		{
			_userName = userName;
			inviteToggle.isOn = isOn;

			userNameText.text = userName.Email.EmailName();
			
			// The email label is optional and is only filled when it is assigned.
			if(emailText != null)
				emailText.text = userName.Email;
			
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			userNameText.text = "";
			if (emailText != null)
				emailText.text = "";
			gameObject.SetActive(false);
		}
	}
}
