/*
 * Adds the panoramic images row to the top of the interaction menu when this component wakes,
 * makes the minimap available, and takes the row out again when it is destroyed.
 */
using Solrelia.InteractionMenu;
using Solrelia.Minimap;
using UnityEngine;

public class InteractionMenuPanoramicManager : MonoBehaviour
{
    public static InteractionMenuPanoramicManager Instance { get; private set; }

    [Header("Interaction Menu Rows")]
    [SerializeField]
    private MenuRowPanoramicImages _panoramicMenuRow;

    private ApplicationManager       _applicationManager;
    private InteractionMenuManager _interactionMenuManager;
    
    private void Awake()
    {
        Instance = this;
        
        _interactionMenuManager = InteractionMenuManager.Instance;
        _applicationManager = ApplicationManager.Instance;

        // The row is set up before it is handed to the menu manager, which places it at index 0
        // from the top.
        _panoramicMenuRow.Initialise();
        _interactionMenuManager.AddMenuRowRelativeToTop(_panoramicMenuRow, 0);

        // Applying the menu's current mode again lets the newly added row follow that mode.
        _interactionMenuManager.SetInteractionMenuMode(_interactionMenuManager.InteractionMenuMode);
        MinimapManager.Instance.SetMinimapAvailability(true);
    }

    private void OnDestroy()
    {
        _panoramicMenuRow.RemoveRow(true);
        // Instance is cleared only when it still points at this component, so a newer instance
        // that registered itself is kept.
        if (Instance == this)
        {
            Instance = null;
        }
    }
}
