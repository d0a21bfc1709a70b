/*
 * Tracks the filter visibility of every item in one metadata category, keyed by item name, and
 * derives a compound AllOn, AllOff or Mixed state for the category. Items report their own changes
 * back through LinkedDataVisibilityChanged, and the category raises CompoundVisibilityStateChanged
 * only when that compound state actually changes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace XR.MetaData
{
	public class FilteringInfoCategory
	{
		public Action<CategoryVisibilityState> CompoundVisibilityStateChanged;
		public string CategoryName { get; private set; }

		private Dictionary<string, FilteringInfoData> _itemDataDict;
		public Dictionary<string, FilteringInfoData> ItemDataDictionary
		{
			get
			{
				return _itemDataDict;
			}
		}


		private CategoryVisibilityState _compoundVisibilityState;

		public FilteringInfoCategory(ItemCategory category)
		{
			CategoryName = category.name;
			AddDataToDictionary(category.items);
		}

		public void AddDataToDictionary(List<ItemDataPair> itemDataPairs)
		{
			if (_itemDataDict == null)
			{
				_itemDataDict = new Dictionary<string, FilteringInfoData>();
			}

			if (itemDataPairs == null)
			{
				return;
			}

			foreach (ItemDataPair itemDataPair in itemDataPairs)
			{
				// A repeated name keeps its first entry and its existing visibility, so merging
				// later data for the same category adds only new names.
				if (!_itemDataDict.ContainsKey(itemDataPair.name))
				{
					_itemDataDict.Add(itemDataPair.name, new FilteringInfoData(itemDataPair, this));
				}
			}
		}

		public void LinkedDataVisibilityChanged()
		{
			CategoryVisibilityState visibilityState = GetCompoundVisibilityState();
			if (visibilityState != _compoundVisibilityState)
			{
				_compoundVisibilityState = visibilityState;
				CompoundVisibilityStateChanged?.Invoke(_compoundVisibilityState);
			}
		}

		public bool GetItemVisibility(string itemKey)
		{
			// A key that is not in the dictionary counts as visible.
			bool visible = true;

			if (_itemDataDict.ContainsKey(itemKey))
			{
				visible = _itemDataDict[itemKey].Visible;
			}

			return visible;
		}

		/// <summary>
		/// Items are updated without notifying the category, and the compound state is recomputed
		/// once afterwards, so listeners get at most one event.
		/// </summary>
		public void SetAllStates(bool allVisible)
		{
			foreach (FilteringInfoData data in _itemDataDict.Values)
			{
				data.SetVisibleState(allVisible, false);
			}

			LinkedDataVisibilityChanged();
		}

		public void InvertAllStates()
		{
			foreach (FilteringInfoData data in _itemDataDict.Values)
			{
				data.SetVisibleState(!data.Visible, false);
			}

			LinkedDataVisibilityChanged();
		}

		public CategoryVisibilityState GetCompoundVisibilityState()
		{
			int shownCount = 0;
			int hiddenCount = 0;

			foreach (KeyValuePair<string, FilteringInfoData> pair in _itemDataDict)
			{
				if (pair.Value.Visible)
				{
					shownCount++;
				}
				else
				{
					hiddenCount++;
				}
			}

			// With no items both counts equal Count, so an empty category reports AllOn; three
			// items with two shown give Mixed.
			if (shownCount == _itemDataDict.Count)
			{
				return CategoryVisibilityState.AllOn;
			}
			else if (hiddenCount == _itemDataDict.Count)
			{
				return CategoryVisibilityState.AllOff;
			}
			else
			{
				return CategoryVisibilityState.Mixed;
			}
		}
	}
}
