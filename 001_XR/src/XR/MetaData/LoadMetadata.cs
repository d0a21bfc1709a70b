/*
 * Wraps one asynchronous metadata request and exposes its outcome as flags that the manager's
 * coroutine polls from the main thread.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;

namespace XR.MetaData
{
	public class LoadMetadata
	{
		private readonly Func<Task<ItemData>> _requestData;

		public LoadMetadata(Func<Task<ItemData>> requestData)
		{
			_requestData = requestData;
		}

		public bool IsComplete { get; private set; }

		public bool IsError { get; private set; }

		public bool WasCancelled { get; private set; }

		public string Error { get; private set; }

		public ItemData Metadata { get; private set; }

		public async Task LoadInBackgroundAsync()
		{
			WasCancelled = false;
			await GetDataAsync();
		}

		/// <summary>
		/// Only sets a flag; the awaited request still runs to its end, and its result is then
		/// ignored.
		/// </summary>
		public void CancelLoad()
		{
			WasCancelled = true;
		}

		private async Task GetDataAsync()
		{
			try
			{
				Metadata = await _requestData();

				if (WasCancelled)
				{
					return;
				}

				if (Metadata == null)
				{
					IsError = true;
					Error = "Failed to obtain data.";
				}
			}
			catch (Exception ex)
			{
				IsError = true;
				Error = "The metadata is not available at this time.\n" + ex.Message;
			}
			finally
			{
				// Set on every path, including cancellation and failure, so a poller waiting on
				// IsComplete is released once the request returns or throws.
				IsComplete = true;
			}
		}
	}
}
