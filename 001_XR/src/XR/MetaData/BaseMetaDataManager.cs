/*
 * Fetches metadata for a named item and shows it, filtered, on a panel. ShowData cancels any
 * earlier request, starts the new LoadMetadata on a thread-pool task, and starts the LoadData
 * coroutine, which polls that request on the main thread until it completes or the panel is
 * closed. Loaded data is kept unfiltered in _currentData and registered with the filtering panel,
 * and a filtered copy is what gets displayed. RefilterAndDisplayCurrentData repeats the filtering
 * after the user changes filters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.MetaData
{
	public class BaseMetaDataManager : MonoBehaviour
	{
		protected LoadMetadata _requestData;
		protected virtual MetaDataPanelViewModel MetaDataDisplay { get; }

		private ItemData _currentData;
		private ItemData _currentDataFiltered;
		private Coroutine _loader;

		public void ShowData(string instName, Func<Task<ItemData>> requestData)
		{
			if (MetaDataDisplay != null)
			{
				// If there was previously a request for show data, then cancel it.
				_requestData?.CancelLoad();
				if (_loader != null)
				{
					StopCoroutine(_loader);
				}

				_requestData = new LoadMetadata(requestData);
				// The load runs off the main thread; its result is only read back through the
				// flags that LoadData polls.
				Task.Run(async () => { await _requestData.LoadInBackgroundAsync(); });

				MetaDataDisplay.ShowPanel(instName, this as MetaDataManager);
				_loader = StartCoroutine(LoadData());
			}
		}

		public void ReevaluateDisplayedData()
		{
			_currentDataFiltered = MetaDataDisplay.FilteringPanel.GetFilteredItemData(_currentData);
		}

		private IEnumerator LoadData()
		{
			try
			{
				// Wait for the data to load (or the panel to be closed).
				yield return new WaitUntil(() => _requestData.IsComplete || MetaDataDisplay.WasClosed);

				if (MetaDataDisplay.WasClosed)
				{
					_requestData.CancelLoad();
				}
				else if (_requestData.IsError)
				{
					MetaDataDisplay.ShowError("Error:" + _requestData.Error);
				}
				else if (!_requestData.WasCancelled)
				{
					// Keep track of the gotten meta data, and filter it before displaying it.
					ManageNewMetaData(_requestData.Metadata);
					MetaDataDisplay.DisplayData(_currentDataFiltered);
				}
			}
			finally
			{
				// Cleared on every exit path, including the closed and error cases.
				_requestData = null;
			}
		}

		private void ManageNewMetaData(ItemData newMetaData)
		{
			_currentData = newMetaData;

			MetaDataDisplay.FilteringPanel.AddNewItemDataToFilteringDictionary(newMetaData);
			ReevaluateDisplayedData();
		}

		public void RefilterAndDisplayCurrentData()
		{
			if(_currentData == null)
			{
				Debug.LogError("There is no current metadata");
				return;
			}
			ReevaluateDisplayedData();
			MetaDataDisplay.DisplayData(_currentDataFiltered);
		}
	}
}
