/*
 * Connects the interaction menu's rows and panels to application and gesture actions. Awake takes
 * the ApplicationManager and InteractionMenuManager singletons. It hands the menu panel, progress
 * indicator, error display and experience UI manager to the application, and registers private
 * methods as callbacks on the navigation, views and miscellaneous menu rows. Each private method
 * forwards a single call to ApplicationManager or GestureManager. The experience UI manager set in
 * Awake is cleared again in OnDestroy.
 */
using Solrelia.InteractionMenu;
using Solrelia.OpenXR;
using UnityEngine;
using UnityEngine.UI;
using XR.CADModel;

/// <summary>
/// This class ties the UI to the actions.
/// </summary>
public class MenuManager : MonoBehaviour
{
    private InteractionMenuManager _interactionMenu;
    private ApplicationManager     _appManager;
    /// <summary>
    /// Assigned only in Start, so gesture callbacks must not run before this component's Start.
    /// </summary>
    private GestureManager         _gestureManager;

    #region Visualisation Functions

    /// <summary>
    /// Passes true so the metadata display is turned on.
    /// </summary>
    private void ModelInfo()
    {
        _appManager.SetShowMetaDataVisibility(true);
    }

    private void ResetScale()
    {
        _appManager.ResetScale();
    }

    private void ResetOrientation()
    {
        _appManager.ResetOrientation();
    }
    
    private void GestureZoom()
    {
        _gestureManager.StartZoomGesture(null);
    }
    
    private void GestureRevolve()
    {
        _gestureManager.StartRotateYGesture();
    }
    
    private void GestureRotate()
    {
        _gestureManager.StartRotateGesture();
    }
    
    private void GestureMove()
    {
        _gestureManager.StartMoveGesture(null);
    }
    
    private void GestureFollow()
    {
        _gestureManager.StartFollowGesture(null);
    }

    /// <summary>
    /// The menu's toggle state is passed straight through as the swap-material visibility.
    /// </summary>
    private void ShowMaterialChange(bool state)
    {
        _appManager.SetSwapMaterialVisibility(state);
    }

    private void CommentsChange(bool state)
    {
        _appManager.SetCommentsPartSelectMode(state);
    }
    
    #endregion

    #region Gesture Functions

    private void GestureEnd()
    {
        _gestureManager.EndGesture(false);
    }
    #endregion
    
    #region View Functions

    private void ViewFront()
    {
        _appManager.SetView(ViewDirection.Front);
    }

    private void ViewBack()
    {
        _appManager.SetView(ViewDirection.Back);
    }

    private void ViewLeft()
    {
        _appManager.SetView(ViewDirection.Left);
    }

    private void ViewRight()
    {
        _appManager.SetView(ViewDirection.Right);
    }

    private void ViewTop()
    {
        _appManager.SetView(ViewDirection.Top);
    }

    private void ViewBottom()
    {
        _appManager.SetView(ViewDirection.Bottom);
    }

    #endregion

    #region Components

    /// <summary>
    /// Passes true; ComponentHideEnd passes false to the same call.
    /// </summary>
    private void ComponentHide()
    {
        _appManager.ComponentHide(true);
    }

    private void ComponentHideEnd()
    {
        _appManager.ComponentHide(false);
    }

    private void ComponentShow()
    {
        _appManager.ComponentShow();
    }

    private void ComponentShowAll()
    {
        _appManager.ComponentShowAll();
    }

    private void ShowModelSelection()
    {
        _appManager.ShowModelSelection();
    }

    #endregion

    #region Toggle Functions

    /// <summary>
    /// Each toggle callback forwards the menu toggle value, with null as the second argument.
    /// </summary>
    private void GestureZoomToggle(bool toggleValue)
    {
        _gestureManager.ToggleZoomGesture(toggleValue, null);
    }
    
    private void GestureRevolveToggle(bool toggleValue)
    {
        _gestureManager.ToggleRevolveGesture(toggleValue, null);
    }
    
    private void GestureRotateToggle(bool toggleValue)
    {
        _gestureManager.ToggleRotateGesture(toggleValue, null);
    }
    
    private void GestureFollowToggle(bool toggleValue)
    {
        _gestureManager.ToggleFollowGesture(toggleValue, null);
    }

    #endregion

    private void Awake()
    {
        _interactionMenu = InteractionMenuManager.Instance;
        _appManager      = ApplicationManager.Instance;

        // Reads the interaction menu's panel, so InteractionMenuManager.Instance must already
        // exist when this Awake runs.
        _appManager.SetMenus(_interactionMenu.SelectModelPanel);
        
        _appManager.SetProgressIndicator(_interactionMenu.ProgressIndicatorInterface);
        _appManager.SetErrorDisplay(_interactionMenu.ErrorDisplayInterface);
        
        // Callbacks are matched to the row's actions by position, so reordering these arguments
        // rebinds the buttons.
        MenuRowNavigation.Instance.SetActions(
            ResetScale,
            GestureZoomToggle,
            GestureRevolveToggle,
            GestureRotateToggle,
            GestureFollowToggle,
            ResetOrientation
            );
        
        MenuRowViews.Instance.SetActions(
            ViewFront, ViewBack, ViewLeft, ViewRight, ViewTop, ViewBottom
            );

        // Only three visualisation actions are registered with this row.
        MenuRowMiscellaneous.Instance.SetVisualisationActions(
            ModelInfo,
            ShowModelSelection,
            ShowMaterialChange
            );
        
        _appManager.SetExperienceUIManager(_interactionMenu.SinglePanelManager);
    }

    private void Start()
    {
        _gestureManager = GestureManager.Instance;
    }
    
    private void OnDestroy()
    {
        // Clears the UI manager reference handed to the application in Awake.
        _appManager.SetExperienceUIManager(null);
    }
}
