/*
 * Runs guide, panoramic and RefreshCintoo refreshes as coroutines, letting only one run at a time
 * through the shared _isRefreshing flag. Guide and panoramic refreshes first fetch the project
 * list and, only if that set no error, start a background load and poll it each frame to drive the
 * progress indicator. They then pass the loaded files to the listing manager. Failures are
 * recorded in _error, _errorTitle and _errorMessage and end in RefreshError, success in
 * RefreshComplete.
 */
using System.Collections;
using System.Collections.Generic;
using XR.External;
using UnityEngine;

namespace XR.ModelSelect
{
	public class SelectableRefreshManager : BaseSelectableRefreshManager
	{
		/// <summary>
		/// Set while the corresponding background load is being monitored.
		/// </summary>
		private bool _gettingGuides;
		private bool _gettingPanoramics;

		/// <summary>
		/// A call made while any refresh runs is ignored, not queued; error state is cleared so the
		/// new run starts clean.
		/// </summary>
		public void RefreshGuides(bool forceRefresh)
		{
			if (_isRefreshing)
			{
				return;
			}

			_isRefreshing = true;
			ClearErrorState();

			StartCoroutine(MonitorGuidesRefresh(forceRefresh));
		}

		public void RefreshPanoramics(bool forceRefresh)
		{
			if (_isRefreshing)
			{
				return;
			}

			_isRefreshing = true;
			ClearErrorState();

			StartCoroutine(MonitorPanoramicsRefresh(forceRefresh));
		}

		public void RefreshCintoo(bool forceRefresh)
		{
			if (_isRefreshing)
			{
				return;
			}

			_isRefreshing = true;
			ClearErrorState();

			StartCoroutine(MonitorCintooRefresh(forceRefresh));
		}

		/// <summary>
		/// _isRefreshing is cleared before RefreshError or RefreshComplete, so a refresh started
		/// from those handlers is not ignored; progress is set to full on both outcomes.
		/// </summary>
		private IEnumerator MonitorGuidesRefresh(bool forceRefresh)
		{
			_applicationManager.ProgressIndicator.ShowProgress("Refreshing Guides Data...");

			yield return MonitorAcquireProjectList(forceRefresh);

			if (!_error)
			{
				yield return MonitorAcquireGuideList(forceRefresh);
			}

			_isRefreshing = false;

			if (_error)
			{
				RefreshError();
			}
			else
			{
				RefreshComplete();
			}

			_applicationManager.ProgressIndicator.SetProgress(1f);
		}

		private IEnumerator MonitorPanoramicsRefresh(bool forceRefresh)
        {
			_applicationManager.ProgressIndicator.ShowProgress("Refreshing Panoramic Data...");

			yield return MonitorAcquireProjectList(forceRefresh);

			if (!_error)
			{
				yield return MonitorAcquirePanoramicList(forceRefresh);
			}

			_isRefreshing = false;

			if (_error)
			{
				RefreshError();
			}
			else
			{
				RefreshComplete();
			}

			_applicationManager.ProgressIndicator.SetProgress(1f);
		}

		/// <summary>
		/// Two early exits, no manager instance or no license after the license check, clear
		/// _isRefreshing and complete the progress bar without raising RefreshError or
		/// RefreshComplete.
		/// </summary>
		private IEnumerator MonitorCintooRefresh(bool forceRefresh)
		{
			_applicationManager.ProgressIndicator.ShowProgress("Locating Cintoo Projects");

			var cintooManager = DalriRa.CintooManager.Instance;
			
			if (cintooManager == null)
			{
                _isRefreshing = false;
				InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f);
				yield break;
			}

			yield return StartCoroutine(cintooManager.GetCintooLicense());
			
			if (!General.BaseLicensingManager.Instance.IsCintooLicense)
            {
				_isRefreshing = false;
				InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f);
				yield break;
			}

			yield return StartCoroutine(cintooManager.RefreshProjects());

			_isRefreshing = false;

			if (_error)
			{
				RefreshError();
			}
			else
			{
				RefreshComplete();
			}

			_applicationManager.ProgressIndicator.SetProgress(1f);
		}

		/// <summary>
		/// Waits for any model or project fetch to finish before starting; then polls once per
		/// frame until the load completes.
		/// </summary>
		private IEnumerator MonitorAcquireGuideList(bool forceRefresh)
        {
			yield return new WaitUntil(() => !_gettingModels && !_gettingProjects);
			_gettingGuides = true;


			_applicationManager.ProgressIndicator.ShowProgress("Downloading Guide Data...");

			var guideSelection = new LoadGuideSelection();
			guideSelection.LoadInBackground(forceRefresh);
			// Reset so the label switches to the processing text once, the first frame the load
			// reports processing.
			_isProcessing = false;
			while (!guideSelection.IsComplete)
            {
				yield return null;

				if (!_isProcessing && guideSelection.IsProcessing)
                {
					_isProcessing = true;
					_applicationManager.ProgressIndicator.ShowProgress("Processing Guide Data...");
				}

				_applicationManager.ProgressIndicator.SetProgress(guideSelection.Progress);
			}

			// A cancelled load sets no error and leaves the listing manager unchanged.
			if (!guideSelection.WasCancelled)
            {
				if (guideSelection.IsError)
                {
					_error = true;
					_errorTitle = "Guide Selection";
					_errorMessage = guideSelection.Error;
                }
                else
                {
					var guideFiles = guideSelection.Guides;
					_listingManager.SetGuideFiles(guideFiles);
				}
			}

			_isProcessing = false;
			_gettingGuides = false;
		}

		/// <summary>
		/// Same flow as the guide load, without first waiting on other fetches.
		/// </summary>
		private IEnumerator MonitorAcquirePanoramicList(bool forceRefresh)
		{
			_applicationManager.ProgressIndicator.ShowProgress("Downloading Panoramic Data...");

			_gettingPanoramics = true;

			var panoramicSelection = new LoadPanoramicSelection();
			panoramicSelection.LoadInBackground(forceRefresh);
			_isProcessing = false;
			while (!panoramicSelection.IsComplete)
			{
				yield return null;

				if (!_isProcessing && panoramicSelection.IsProcessing)
				{
					_isProcessing = true;
					_applicationManager.ProgressIndicator.ShowProgress("Processing Panoramic Data...");
				}

				_applicationManager.ProgressIndicator.SetProgress(panoramicSelection.Progress);
			}

			// Cancellation leaves both the error state and the listing manager untouched.
			if (!panoramicSelection.WasCancelled)
			{
				if (panoramicSelection.IsError)
				{
					_error = true;
					_errorTitle = "Panoramic Selection";
					_errorMessage = panoramicSelection.Error;
				}
				else
				{
					var panoramicFiles = panoramicSelection.PanoramicFiles;
					_listingManager.SetPanoramicFiles(panoramicFiles);
				}
			}

			_isProcessing = false;
			_gettingPanoramics = false;
		}
	}
}
