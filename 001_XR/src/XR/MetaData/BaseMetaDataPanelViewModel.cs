/*
 * Shows one item's metadata as category header rows, each followed by its item rows, all under one
 * parent transform. Row panels are pooled: DisplayData disables every existing row, reuses pooled
 * panels by running index, and instantiates new ones only when the pool is too short. It then
 * reorders siblings so the active rows come first in data order. ShowPanel puts the panel into a
 * downloading state, DisplayData or ShowError replace it, and the filtering button opens the
 * filtering panel, whose callback asks the manager to refilter and redisplay.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using XR.UI;

namespace XR.MetaData
{
	public abstract class BaseMetaDataPanelViewModel : BasePanelBehaviour
	{
		[Header("Meta Data Panel Specific Fields")]
		[SerializeField]
		private TMP_Text _nameText = default;

		[SerializeField]
		private TMP_Text _noMetaDataMessage = default;

		[Header("MetaData Rows")]
		[SerializeField]
		private Transform _rowParent = default;

		[SerializeField]
		private CategoryPanelViewModel _categoryPrefab = default;

		[SerializeField]
		private ItemPanelViewModel _itemPrefab = default;

		[Header("Filtering")]
		[SerializeField]
		private GameObject _metaDataFilteringButton = default;

		[SerializeField]
		protected MetaDataFilteringPanel _metaDataFilteringPanel = default;

		/// <summary>
		/// Reset to false by ShowPanel and polled by the manager's loading coroutine to abandon a
		/// pending request.
		/// </summary>
		public bool WasClosed { get; protected set; }
		private MetaDataManager _metaDataManager = null;

		public bool HasValidInstance { get; private set; }

		string _name;
		protected bool _hasValidMetadataRequest;

		private readonly List<CategoryPanelViewModel> _categoryPanels = new List<CategoryPanelViewModel>();
		private readonly List<ItemPanelViewModel> _itemPanels = new List<ItemPanelViewModel>();

		public MetaDataFilteringPanel FilteringPanel
		{
			get
			{
				return _metaDataFilteringPanel;
			}
		}

		public virtual void ShowPanel(string name, MetaDataManager metaDataManager)
		{
			_name = name;
			_metaDataManager = metaDataManager;

			DisableAllInstantiatedRows();
			_noMetaDataMessage.gameObject.SetActive(true);
			_nameText.text = "Downloading data for " + name + "...";
			HasValidInstance = false;
			WasClosed = false;
		}

		public abstract void ClosePressed();

		public void ShowError(string error)
		{
			_nameText.text = $"{_name}: {error}";
		}

		public void DisplayData(ItemData data)
		{
			DisableAllInstantiatedRows();
			// Falls back to the name passed to ShowPanel when the data carries no name.
			_nameText.text = string.IsNullOrEmpty(data.name) ? _name : data.name;
			_hasValidMetadataRequest = true;

			// With no categories the panel stays in its empty-message state and the filtering
			// button is hidden.
			if (data.categories == null || data.categories.Count == 0)
			{
				_metaDataFilteringButton.SetActive(false);
				_noMetaDataMessage.gameObject.SetActive(true);
				_noMetaDataMessage.text = $"No Data Available for\n{_nameText.text}";

				HasValidInstance = false;
				return;
			}
			else
			{
				_metaDataFilteringButton.SetActive(true);
				_noMetaDataMessage.gameObject.SetActive(false);
			}

			int categoryIndex = 0;
			int itemDataIndex = 0;

			foreach (ItemCategory category in data.categories)
			{
				// New Category
				if (_categoryPanels.Count <= categoryIndex)
				{
					CategoryPanelViewModel temp = Instantiate(_categoryPrefab, _rowParent);
					_categoryPanels.Add(temp.GetComponent<CategoryPanelViewModel>());
				}

				// Category panels and item panels use separate indexes, and itemDataIndex keeps
				// counting across categories: two categories with 2 and 1 items use category
				// panels 0 and 1 and item panels 0, 1 and 2.
				var catPanel = _categoryPanels[categoryIndex];
				// Moving each reused row to the end as it is filled lays rows out in data order,
				// e.g. category 0, item 0, item 1, category 1, item 2.
				catPanel.transform.SetAsLastSibling();
				catPanel.gameObject.SetActive(true);
				catPanel.SetCategoryName(category.name);

				categoryIndex++;

				if (category.items != null)
				{
					catPanel.EnableAllRowsHiddenMessage(false);

					// Restarts at zero for each category, so the first item under every header
					// gets the even colour.
					int rowColourIndex = 0;

					foreach (var item in category.items)
					{
						// Create Sub Items for this category
						if (_itemPanels.Count <= itemDataIndex)
						{
							ItemPanelViewModel temp = Instantiate(_itemPrefab, _rowParent);
							_itemPanels.Add(temp.GetComponent<ItemPanelViewModel>());
						}

						var itemPanel = _itemPanels[itemDataIndex];
						itemPanel.transform.SetAsLastSibling();
						itemPanel.gameObject.SetActive(true);
						itemPanel.SetData(item.name, item.item);
						itemPanel.SetRowColourState(rowColourIndex % 2 == 0);

						rowColourIndex++;
						itemDataIndex++;
					}
				}
				else
				{
					catPanel.EnableAllRowsHiddenMessage(true);
				}

				// Move Inactive items to end of UI list.
				for (; !_rowParent.GetChild(0).gameObject.activeSelf;)
				{
					_rowParent.GetChild(0).SetAsLastSibling();
				}
			}

			HasValidInstance = categoryIndex > 0 || itemDataIndex > 0;
		}

		public virtual void ClearMetaData()
		{
			_metaDataFilteringPanel.ClearFilteringDictionary();
			DisableAllInstantiatedRows();
			_nameText.text = "No Part Selected";
			_noMetaDataMessage.gameObject.SetActive(true);
			_noMetaDataMessage.text = "Select a Part using the 'Info' mode to view associated MetaData";
			_metaDataFilteringButton.SetActive(false);
			_hasValidMetadataRequest = false;
		}

		public void OnFilteringButtonPressed()
		{
			_metaDataFilteringPanel.DisplayPanel(() =>
			{
				_metaDataManager.RefilterAndDisplayCurrentData();
			});
		}

		private void DisableAllInstantiatedRows()
		{
			for (int i = 0; i < _categoryPanels.Count; i++)
			{
				_categoryPanels[i].gameObject.SetActive(false);
			}

			for (int i = 0; i < _itemPanels.Count; i++)
			{
				_itemPanels[i].gameObject.SetActive(false);
			}
		}
	}
}
