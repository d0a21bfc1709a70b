using System.Collections;
using UnityEngine;

/// <summary>
/// Class to handle the panel behaviour for a pdfViewer
/// </summary>
public class PDFViewerPanelBehaviour : BasePanelBehaviour
{
    /// <summary>
    /// Start
    /// </summary>
    /// <returns></returns>
    IEnumerator Start()
    {
        // Set before the wait so the close button state is already in place when the panel links
        // to the manager.
        _closeButtonActive = true;
        
        yield return new WaitForEndOfFrame();

        base.InitialisePanel();
        
        SetPanelIsShowing(true);
    }

    /// <summary>
    /// Unlike the base class, this panel is never blocked by the layout analysis override, and
    /// physical graph analysis leaves the block state unchanged.
    /// </summary>
    protected override void OnInteractionMenuOverrideStateChanged(InteractionMenuOverrideState newState)
    {
        switch (newState)
        {
            case InteractionMenuOverrideState.None:
                SetPanelTemporaryBlockStatus(false);
                break;
            case InteractionMenuOverrideState.LayoutComponentManipulationAnalysis:
                SetPanelTemporaryBlockStatus(false);
                break;
        }
    }
    
    /// <summary>
    /// Overriden to handle destroying the object
    /// </summary>
    public override void ClosePanel()
    {
        base.ClosePanel();
        
        // The viewer is one-off per document, so closing destroys it rather than keeping it for
        // reuse.
        Destroy(gameObject);
    }
}
