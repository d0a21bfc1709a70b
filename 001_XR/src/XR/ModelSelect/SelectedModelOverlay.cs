/*
 * Overlay for a selected CAD file, showing it in a non-clickable tile with the visualization
 * button and wiring extra behaviour onto the base overlay. Sort handlers update their own button
 * before the base sorts. Experience deletion reports any error through the menu's error display
 * after returning to the main thread. The layout-creation button is shown only when signing-in,
 * licensing and user role all allow it.
 */
using DalriRa;
using XR.External;
using XR.UserRoles;
using UnityEngine;
using UnityEngine.UI;

namespace XR.ModelSelect
{
    public class SelectedModelOverlay : BaseSelectedModelOverlay
	{
		[SerializeField] private ModelButtonViewModel _modelTile;
		[SerializeField] private Button _modelTileButton;

		[Header("Create Layout")]
		[SerializeField] GameObject _createlayoutButton;
		[SerializeField] CreateLayoutBehaviour _createLayoutPanel;

		[Header("Default Load Options")]
		[SerializeField] private GameObject _visualizationButton;
		
		public override void Display(CADFile file)
		{
			base.Display(file);
			_modelTile.SetLinkedSelectModelViewModel(_linkedSelectModelPanel);
			_modelTile.SetFile(file, false, false);
			_modelTileButton.interactable = false;
			_visualizationButton.SetActive(true);
		}

		public override void Hide()
		{
			base.Hide();
			_modelTile.Deactivate();
		}

		public override void OnSortNameButtonPressed()
		{
			_sortNameButton.OnSortButtonPressed();
			base.OnSortNameButtonPressed();
		}

		public override void OnSortDateButtonPressed()
		{
			_sortDateButton.OnSortButtonPressed();
			base.OnSortDateButtonPressed();
		}

		/// <summary>
		/// A non-empty error string means the delete failed; the UI call needs the main thread, so
		/// execution switches there first, and the error is still returned to the caller.
		/// </summary>
		public override async Awaitable<string> DeleteExperienceAsync(System.Guid experienceId)
		{
			var error = await base.DeleteExperienceAsync(experienceId);

			if (!string.IsNullOrEmpty(error))
			{
				await Awaitable.MainThreadAsync();
				General.Managers.Get<InteractionMenuManager>().ErrorDisplayInterface.ShowError("Delete Experience", error);
			}
			
			return error;
		}

		public void OnCreateLayout()
        {
			// Hands the file id and RefreshModelListingAsync to the layout panel as its callback.
			_createLayoutPanel.Show(_currentCADFile.Id, RefreshModelListingAsync);
		}

		protected override ModelButtonViewModel GetModelButtonViewModel()
		{
			return _modelTile;
		}

		/// <summary>
		/// Rechecked on every enable, so changes in sign-in, license or role show up the next time
		/// the overlay opens.
		/// </summary>
		private void OnEnable()
		{
			_createlayoutButton.SetActive(WebClientManager.Instance.IsSignedIn && General.BaseLicensingManager.Instance.IsLayoutAvailable && UserRoleManager.Instance.CanCreateLayouts);
		}
	}
}
