/*
 * Session list button that hides the name label for sessions with a null or empty name, and marks
 * its texts dirty after each Show so they rebuild.
 */
using UnityEngine;
using XR.UI;
using XR.External;
using TMPro;

namespace XR.MultiUserClient
{
	public class SessionButtonViewModel : BaseSessionButtonViewModel
	{
		public override void Show(SessionData session)
		{
			base.Show(session);
			sessionNameText.gameObject.SetActive(!string.IsNullOrEmpty(session.name));
			sessionNameText.SetAllDirty();
			if(createdByText != null)
			{
				createdByText.SetAllDirty();
			}

		}

		public override void Hide()
		{
			base.Hide();

			sessionNameText.gameObject.SetActive(false);
		}
	}
}
