using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XR.Utility;

/// <summary>
/// Fixes a Grid Layout group's cell sizes to account for two columns of cells.
/// </summary>
[RequireComponent(typeof(GridLayoutGroup))]
public class GridLayoutFitFixer : MonoBehaviour
{
    private GridLayoutGroup _gridLayout;
    private RectTransform _modelButtonContainer;

    private int _activeChildCount;

    private void OnEnable()
    {
        UpdateModelButtonGridLayout();
    }

    private void Update()
    {
        // Counts are compared every frame, and the layout update is deferred because the rect may
        // not be rebuilt yet.
        if(_activeChildCount != transform.GetActiveChildCount())
        {
            _activeChildCount = transform.GetActiveChildCount();
            StartCoroutine(UpdateGridLayoutNextFrame());
        }
    }

    /// <summary>
    /// Update the _gridLayout so that its cellsize is match the desired number of columns.
    /// </summary>
    public void UpdateModelButtonGridLayout()
    {
        if(_gridLayout == null)
        {
            _gridLayout = GetComponent<GridLayoutGroup>();
        }
        if (_modelButtonContainer == null)
        {
            _modelButtonContainer = _gridLayout.GetComponent<RectTransform>();
        }

        // update cellsize to match size of container / number of desired columns
        if (_modelButtonContainer != null && _gridLayout != null)
        {
            float cellHeight = _gridLayout.cellSize.y;
            // For example, width 500 and spacing 20 gives two cells 240 wide. Padding is not
            // subtracted.
            float cellWidth = (_modelButtonContainer.rect.width - _gridLayout.spacing.x) / 2;
            _gridLayout.cellSize = new Vector2(cellWidth, cellHeight);
        }
    }

    /// <summary>
    /// Update grid layout on the next frame, in the event that any expected child objects are
    /// marked as active in a way that they aren't counted in this frame's measurements.
    /// </summary>
    private IEnumerator UpdateGridLayoutNextFrame()
    {
        // Waits two frame ends so that children activated late and layout rebuilds are both
        // settled before measuring.
        yield return new WaitForEndOfFrame();
        yield return new WaitForEndOfFrame();

        UpdateModelButtonGridLayout();
    }
}
