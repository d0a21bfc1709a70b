using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;


namespace XR.MetaData
{
    /// <summary>
    /// All filtering is based on gameobject visibility.
    /// FilteringInfoCategory objects are created and populated when a new Item is loaded into the scene.
    /// When the panel is displayed, a category row and its data rows are shown for each FilteringInfoCategory. Rows are reused between displays.
    /// The visibility values are stored in the FilteringInfoCategory objects, so they are kept when the next item gets loaded and the panel gets reopened.
    /// They are removed only when ClearFilteringDictionary is called.
    /// </summary>
    public class MetaDataFilteringPanel : MonoBehaviour
    {
        [SerializeField] private Transform _rowParent = null;

        [SerializeField] private FilteringRowCategory _rowCategoryPrefab = null;
        [SerializeField] private FilteringRowData _rowDataPrefab = null;
        [SerializeField] private bool _canActivateGameObject = true;

        /// <summary>
        /// Keyed by category name, so categories with the same name from different items merge into
        /// one entry and share visibility state.
        /// </summary>
        private readonly Dictionary<string, FilteringInfoCategory> _itemFilteringCategoryDicts = new Dictionary<string, FilteringInfoCategory>();
        private readonly List<FilteringRowCategory> _categoryRows = new List<FilteringRowCategory>();
        private readonly List<FilteringRowData> _dataRows = new List<FilteringRowData>();

        private Action FilteringPanelClosedCallback;


        /// <summary>
        /// Create a FilteringInfoCategory instance for each data category in a new Item
        /// Each time new data is loaded into the scene, it needs to be added to the filtering dictionaries - call this.
        /// </summary>
        public void AddNewItemDataToFilteringDictionary(ItemData newItemData)
        {
            foreach(ItemCategory dataCategory in newItemData.categories)
            {
                // A repeated category name adds its items to the existing entry instead of
                // replacing it, which keeps earlier visibility choices.
                if (!_itemFilteringCategoryDicts.ContainsKey(dataCategory.name))
                {
                    _itemFilteringCategoryDicts.Add(dataCategory.name, new FilteringInfoCategory(dataCategory));
                }
                else
                {
                    _itemFilteringCategoryDicts[dataCategory.name].AddDataToDictionary(dataCategory.items);
                }
            }
        }

        public void ClearFilteringDictionary()
        {
            // Only the info objects are dropped; the pooled row objects stay for reuse on the next
            // display.
            _itemFilteringCategoryDicts?.Clear();
        }

        /// <summary>
        /// Called when opening the panel to build the  UI. If the rows have already been built once, they will be reused
        /// </summary>
        public void DisplayPanel(Action onFilteringPanelClosedCallback)
        {
            FilteringPanelClosedCallback = onFilteringPanelClosedCallback;

            // Every pooled row is deactivated first, which also unhooks category rows from their
            // previous category events, so rows left over from a larger earlier display stay
            // hidden.
            foreach (FilteringRowCategory cont in _categoryRows)
            {
                cont.Deactivate();
            }
            foreach (FilteringRowData cont in _dataRows)
            {
                cont.Deactivate();
            }

            if (_canActivateGameObject)
            {
                gameObject.SetActive(true);
            }

            // count1 indexes category rows and count2 indexes data rows across all categories; a
            // pool only grows when its index reaches the current count.
            int count1 = 0, count2 = 0;
            foreach (FilteringInfoCategory cont in _itemFilteringCategoryDicts.Values)
            {
                if (_categoryRows.Count <= count1)
                {
                    _categoryRows.Add(Instantiate(_rowCategoryPrefab, _rowParent).GetComponent<FilteringRowCategory>());
                }

                FilteringRowCategory categoryRow = _categoryRows[count1];
                // Moving each row to the end in the order it is visited lays out each category row
                // directly followed by its own data rows, whatever order the pool was built in.
                categoryRow.transform.SetAsLastSibling();
                categoryRow.gameObject.SetActive(true);
                categoryRow.Initialise(cont);
                count1++;

                // The stripe counter restarts for each category, so the first data row under every
                // category uses the even colour.
                int lineColorCount = 0;
                foreach (FilteringInfoData dataFilter in cont.ItemDataDictionary.Values)
                {
                    if (_dataRows.Count <= count2)
                    {
                        _dataRows.Add(Instantiate(_rowDataPrefab, _rowParent).GetComponent<FilteringRowData>());
                    }

                    FilteringRowData dataRow = _dataRows[count2];
                    dataRow.transform.SetAsLastSibling();
                    dataRow.gameObject.SetActive(true);
                    dataRow.Initialise(dataFilter);
                    dataRow.SetRowColourState(lineColorCount % 2 == 0);

                    lineColorCount++;
                    count2++;
                }
            }
        }

        /// <summary>
        /// Create a copy of the metadata showing only the visible items, and categories with no items
        /// </summary>
        public ItemData GetFilteredItemData(ItemData unfilteredData)
        {
            // Every category is copied, even those without an entry in the filtering dictionary,
            // but such categories get no items.
            ItemData cloneData = new ItemData { name = unfilteredData.name, categories = new List<ItemCategory>() };
            foreach (ItemCategory dataCategory in unfilteredData.categories)
            {
                ItemCategory cloneCategory = new ItemCategory { name = dataCategory.name };
                cloneData.categories.Add(cloneCategory);

                if (_itemFilteringCategoryDicts.ContainsKey(dataCategory.name))
                {
                    foreach (ItemDataPair dataPair in dataCategory.items)
                    {
                        if (_itemFilteringCategoryDicts[dataCategory.name].GetItemVisibility(dataPair.name))
                        {
                             // Items stays null on a category where nothing is visible, so callers
                             // must handle a null list as well as a populated one.
                             cloneCategory.items ??= new List<ItemDataPair>();
                             cloneCategory.items.Add(dataPair);
                        }
                    }
                }
            }

            return  cloneData;
        }

        /// <summary>
        /// Invokes the closed callback and hides the panel
        /// </summary>
        public void OnDoneButtonPressed()
        {
            // The callback is not checked for null, so DisplayPanel must have run before this is
            // pressed.
            FilteringPanelClosedCallback();
            if (_canActivateGameObject) gameObject.SetActive(false);
        }


        /// <summary>
        /// Button callback to set visibility state of all rows
        /// </summary>
        public void OnSetAllVisibilityButtonPressed(bool visible)
        {
            foreach (FilteringInfoCategory cont in _itemFilteringCategoryDicts.Values)
            {
                cont.SetAllStates(visible);
            }
        }

        /// <summary>
        /// Button callback to invert visibility of rows
        /// </summary>
        public void OnInvertVisibilityButtonPressed()
        {
            foreach (FilteringInfoCategory cont in _itemFilteringCategoryDicts.Values)
            {
                cont.InvertAllStates();
            }
        }
    }
}
