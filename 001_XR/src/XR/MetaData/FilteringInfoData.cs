/*
 * Holds the filter visibility of one metadata item, starting visible, and announces real changes
 * to subscribers and, when asked, to its owning category.
 */
using System;

namespace XR.MetaData
{
	public class FilteringInfoData
	{
		public Action<bool> VisibleStateChanged;

		public bool Visible { get; private set; }

		private readonly string _itemKey;
		public string ItemKey
		{
			get
			{
				return _itemKey;
			}
		}

		private readonly FilteringInfoCategory _linkedCategory;

		public FilteringInfoData(ItemDataPair dataPair, FilteringInfoCategory linkedCategory)
		{
			Visible = true;
			_itemKey = dataPair.name;
			_linkedCategory = linkedCategory;
		}

		public void SetVisibleState(bool isVisible, bool updateParentCategory)
		{
			bool prevState = Visible;
			Visible = isVisible;

			// Setting the value it already has raises no event and does not touch the category.
			if (Visible != prevState)
			{
				VisibleStateChanged?.Invoke(Visible);

				if (updateParentCategory)
				{
					_linkedCategory.LinkedDataVisibilityChanged();
				}
			}
		}
	}
}
