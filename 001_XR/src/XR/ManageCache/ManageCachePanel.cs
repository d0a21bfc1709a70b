/*
 * Adds VR-specific behaviour to the cache management panel: scan rows get their own prefab,
 * questions go to a dialog view model, and a tooltip describes the current server cache. Rows are
 * kept in a local list. Newly populated rows get clip heights and a scroll listener. After
 * population, deletion or enabling, a coroutine rebuilds the layout over two frames and then
 * refreshes every row's rendering state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.UI.CoroutineTween;
using UnityEngine.Video;
using XR.External;
using XR.General;
using XR.Keyboard;
using XR.ProductionLayout;
using XR.UI;
using XR.Utility;

namespace XR.ManageCache
{
	/// <summary>
	/// Class that controls all UI and logic on the Manage Cache panel within the VR application.
	/// </summary>
	public class ManageCachePanel : BaseManageCachePanel
	{
		[Header("VR Fields")]
		[SerializeField] private Sprite _scanNoThumbnailIcon;

		[SerializeField] private QuestionDialogViewModel _questionViewModel;
		[SerializeField] private ErrorPanelViewModel _errorPanelViewModel;

		[SerializeField] private ScanCachedFileRow _scanCachedFileRowPrefab;

		[SerializeField] private UITooltipBehaviour _cacheSelectionTooltip;

		[SerializeField] private ScrollRect _scrollRect;

		/// <summary>
		/// Non-null while UpdateInterfaceAfterFrame is running, so at most one refresh is queued at
		/// a time.
		/// </summary>
		private Coroutine _coroutine;

		/// <summary>
		/// 256 is only the initial capacity; the list grows as rows are added.
		/// </summary>
		private List<CachedFileRow> _cachedFileRows = new List<CachedFileRow>(256);

		#region Properties
		public Sprite ScanNoThumbnailIcon => _scanNoThumbnailIcon;

		#endregion Properties

		#region Panel Interface Overrides
		protected override void ClearManageCachePanel()
		{
			base.ClearManageCachePanel();

			_cachedFileRows.Clear();
		}

		/// <summary>
		/// Populated the Manage Cache Panel - sort order is determined by the <param name="sortType">SortType</param>.
		/// </summary>
		/// <param name="sortType">How the cache items will be sorted within the Manage Cache Panel.</param>
		protected override void PopulateManageCachePanel(External.SortType sortType)
		{
			// Rows from this index onward are the ones added while the base call runs, so only
			// they receive clip heights and a scroll listener and none is subscribed twice.
			int startingIndex = _cachedFileRows.Count;
			
			base.PopulateManageCachePanel(sortType);

			(transform as RectTransform).GetWorldSpaceYPosExtremes(out var top, out var bottom);
			for (; startingIndex < _cachedFileRows.Count; startingIndex++)
			{
				var row = _cachedFileRows[startingIndex];
				row.SetScrollViewClipHeights(top, bottom);
				_scrollRect.onValueChanged.AddListener(row.OnScrollAreaMoved);
			}
			
			// StartCoroutine needs an active GameObject; while the panel is inactive,
			// SetEnabled(true) starts the refresh later.
			if (_coroutine == null && gameObject.activeInHierarchy)
			{
				_coroutine = StartCoroutine(UpdateInterfaceAfterFrame());
			}
		}

		private void OnFilterTextKeyboardClosed(KeyboardViewModel keyboardVM)
		{
			// Unsubscribes itself, so each OnFilterTextSelected subscription handles exactly one
			// close.
			ApplicationManager.Instance.KeyboardVM.KeyboardClosed -= OnFilterTextKeyboardClosed;
		}

		public override void SetEnabled(bool enabled)
		{
			base.SetEnabled(enabled);

			if (enabled && _coroutine == null)
			{
				_coroutine = StartCoroutine(UpdateInterfaceAfterFrame());
			}
		}

		public void OnFilterTextSelected()
		{
			ApplicationManager.Instance.KeyboardVM.KeyboardClosed += OnFilterTextKeyboardClosed;
		}

		protected override CachedFileRow GetRowPrefabForType(CachedFileType type)
		{
			switch (type)
			{
				case CachedFileType.Scan:
					return _scanCachedFileRowPrefab;
				// Panoramic and video entries share the experience row prefab; other types fall
				// back to the base choice.
				case CachedFileType.Panoramic:
				case CachedFileType.Video:
					return _experienceCachedFileRowPrefab;
				default:
					return base.GetRowPrefabForType(type);
			}
		}

		protected override void SetCacheSelectButtonState()
		{
			base.SetCacheSelectButtonState();

			string description = string.Empty;
			// The description is only filled when the base has left the selection button
			// interactable.
			if(_cacheSelectionButtonBehaviour.interactable)
			{
				description += "Multiple server cache entries detected, click to open cache selection panel";
			}
			
			_cacheSelectionTooltip.Name = $"Current Server Cache '{_currentCache.ServerName}'";
			_cacheSelectionTooltip.Description = description;
		}
		#endregion Panel Interface Overrides

		#region Row Entry Specific
		public override void DeleteRowEntry(CachedFileRow rowEntry)
		{
			// Removing the row from the local list first keeps later rendering refreshes from
			// iterating over the deleted row.
			if (_cachedFileRows.Contains(rowEntry))
			{
				_cachedFileRows.Remove(rowEntry);
			}
			base.DeleteRowEntry(rowEntry);

			if(_coroutine == null)
			{
				_coroutine = StartCoroutine(UpdateInterfaceAfterFrame());
			}
		}
		
		#endregion Row Entry Specific
		
		#region Base Overrides
		protected override void ShowQuestion(string question, EDialogButtons buttons, Action yesCallback)
		{
			_questionViewModel.Show(question, buttons, yesCallback);
		}
		#endregion Base Overrides

		private IEnumerator UpdateInterfaceAfterFrame()
		{
			// Rebuilding at the end of two consecutive frames gives nested layouts a chance to
			// settle before rows read their world heights.
			const int repeat = 2;
			for(int i = 0; i < repeat; i++)
			{
				yield return new WaitForEndOfFrame();

				LayoutRebuilder.ForceRebuildLayoutImmediate(_rowParent as RectTransform);
			}

			OnScrollViewValueChanged();
			// Clearing the handle lets the next populate, delete or enable queue a new refresh.
			_coroutine = null;
		}

		/// <summary>
		/// This callback will be called anytime the ScrollView component has the ViewPort moved meaning the content boundaries changed.
		/// </summary>
		public void OnScrollViewValueChanged()
		{
			foreach (var row in _cachedFileRows)
			{
				row.UpdateRenderingStateFromCurrentWorldHeight();
			}
		}
	}
}
