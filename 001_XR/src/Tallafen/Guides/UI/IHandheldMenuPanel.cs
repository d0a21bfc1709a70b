/*
 * A handheld menu panel reports whether it is active and gives its menu and button; it can be
 * switched on or off.
 */
using UnityEngine;

namespace Tallafen.Guides.UI
{
	public interface IHandheldMenuPanel
	{
		bool IsActive { get; }
		AuthorMenu AuthorMenu { get; }
		HandheldMenuPanelButton HandheldMenuPanelButton { get; }
		void SetPanelActiveState(bool active);
	}
}
