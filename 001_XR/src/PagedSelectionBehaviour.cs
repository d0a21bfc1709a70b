/*
 * Shows a list of strings on a fixed set of buttons, one page at a time, and reports the chosen
 * item's overall index. Initialise takes every child of itemContainer as a button, so the page
 * size equals the child count; SetItems or Start initialise on first use. UpdateEntries fills the
 * labels for the current page, hides unused buttons, writes the page label and enables the
 * previous and next buttons.
 */
using System;
using TMPro;
using UnityEngine;

/// <summary>
/// Entry point for UI paging.
/// <see cref="ButtonBehaviour"/> for paging buttons
/// </summary>
public class PagedSelectionBehaviour : MonoBehaviour
{
    private bool     _isInitialised;
    [SerializeField] private Transform itemContainer;
   
    [SerializeField] private ButtonBehaviour previousPage;
    [SerializeField] private ButtonBehaviour nextPage;
    [SerializeField] private TextMeshProUGUI pageText;
    
    /// <summary>
    /// -1 until Initialise reads the child count.
    /// </summary>
    private int                  _itemsPerPage = -1;
    private int                  _page;
    private string[]               _items = new string[0];
    private GameObject[]           _buttons;
    private TextMeshProUGUI[]       _labels;
    private Action<int>          _onSelect;
    private int _totalPages;

    public void SetItems(string[] items, Action<int> onSelect)
    {
        if (!_isInitialised)
        {
            Initialise();
        }

        _items    = items;
        _onSelect = onSelect;
        // For example, 7 items at 3 per page give 3 pages, and _page is then clamped to 0–2, or to
        // 0 when there are no items.
        _totalPages = Mathf.CeilToInt((float)items.Length / _itemsPerPage);
        _page = Mathf.Clamp(_page, 0, Mathf.Max(_totalPages - 1, 0));

        UpdateEntries();
    }

    public void AddItem(string item)
    {
        int i = _items.Length;
        Array.Resize(ref _items, i + 1);
        _items[i] = item;
        _totalPages = Mathf.CeilToInt((float)_items.Length / _itemsPerPage);
        UpdateEntries();
    }

    public void PageBack()
    {
        // _page is not bounded here; the interactable state of the previous and next buttons, set
        // in UpdateEntries, is what keeps it in range.
        _page--;
        UpdateEntries();
    }

    public void PageNext()
    {
        _page++;
        UpdateEntries();
    }

    public void ItemSelected(int buttonNumber)
    {
        // Maps a button to its overall item index; for example, button 2 on page 1 with 3 per page
        // gives 5.
        _onSelect.Invoke(_itemsPerPage * _page + buttonNumber);
    }

    private void Initialise()
    {
        _itemsPerPage = itemContainer.childCount;

        _buttons = new GameObject[_itemsPerPage];
        _labels  = new TextMeshProUGUI[_itemsPerPage];

        for (int i = 0; i < _itemsPerPage; i++)
        {
            _buttons[i] = itemContainer.GetChild(i).gameObject;
            _labels[i]  = _buttons[i].GetComponentInChildren<TextMeshProUGUI>();
        }
    }

    private void UpdateEntries()
    {
        int offset    = _itemsPerPage * _page;
        // For example, 7 items at 3 per page on page 2 give offset 6 and remaining 1, so only the
        // first button is shown.
        int remaining = _items.Length - offset;
        
        for (int i = 0; i < remaining; i++)
        {
            if (i >= _itemsPerPage) { break; }

            _labels[i].text = _items[offset + i];
            _buttons[i].gameObject.SetActive(true);
        }

        // Starts at zero when remaining is negative, so every button is hidden.
        for (int i = Mathf.Max(remaining, 0); i < _itemsPerPage; i++)
        {
            _buttons[i].gameObject.SetActive(false);
        }

        if (_totalPages > 0)
        {
            pageText.text = string.Format("Page: {0} of {1}", _page + 1, _totalPages);
        }
        else
        {
            pageText.text = string.Empty;
        }

        previousPage.Selectable.interactable = _page > 0;
        // Next is enabled only when items remain beyond this page.
        nextPage.Selectable.interactable     = remaining > _itemsPerPage;
    }

    private void Start()
    {
        if (!_isInitialised)
        {
            Initialise();
            UpdateEntries();
        }
    }
}
