using System.Collections;
using Solrelia.Panels;
using UnityEngine;

/// <summary>
/// Class to handle the PDF selector panel behaviour
/// </summary>
public class PDFSelectorBehaviour : BasePanelBehaviour
{
    /// <summary>
    /// Start
    /// </summary>
    /// <returns></returns>
    IEnumerator Start()
    {
        //necessary to wait for the end of the frame as the parent object gets manipulated at the end of instantiation
        yield return new WaitForEndOfFrame();
        
        // Hidden first so the panel starts closed while it is registered with the panel manager.
        gameObject.SetActive(false);

        PanelsManager.Instance.LinkPanel(this);
        
        SetPanelIsShowing(false);

        // Reparented last, after the instantiation-time parent changes have finished at end of
        // frame.
        transform.parent = InteractionMenuManager.Instance.transform;
    }
}
