/*
 * Builds the on-screen list of panels and lays showing panels out around the player. Initialise
 * clears placeholder rows, links to PanelsManager, whose LinkInterface calls back into
 * UpdateInterface, and then hides itself. UpdateInterface unlinks every row and relinks the rows,
 * in name order, to the panels PanelsManager reports as available. AutoSortAllPanels uses
 * DetermineRotation to find a starting angle and swings each showing, unlocked panel around a
 * temporary pivot, wrapping to a higher ring when a row grows too wide.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.Panels
{
    public class PanelsManagerInterface : MonoBehaviour
    {
        #region Inspector Variables
        [SerializeField] private Transform _panelsParent;
        [SerializeField] private PanelInterfaceListRow _panelRowPrefab;
        [SerializeField] private Transform _rowParent;

        [Header("Auto Sorting")]
        [SerializeField] private float _startingRingHeight = 0.5f;
        /// <summary>
        /// Degrees a ring may span beyond its starting angle. AutoSortAllPanels sets it to 180
        /// after the first wrap, and it keeps that value for later sorts.
        /// </summary>
        [SerializeField] private float _dynamicMaxWidth = 180f;

        [Header("Sprites")]
        [SerializeField] private Sprite _panelShowingIcon;
        [SerializeField] private Sprite _panelHiddenIcon;
        #endregion

        private PanelsManager _panelsManager;
        private List<PanelInterfaceListRow> _instantiatedRows = new List<PanelInterfaceListRow>();

        private bool _hasInitialised;

        private float _autoSortSpaceForMenu;
        private float _autoSortSpacing;
        private Vector3 _newPanelPos;

        #region Public Accessors
        public Transform PanelsParent { get => _panelsParent; }
        public Sprite PanelShowingIcon { get => _panelShowingIcon; }
        public Sprite PanelHiddenIcon { get => _panelHiddenIcon; }
        #endregion

        private const float SCREEN_TO_METERS_HEIGHT = 1000f;
        private const float AUTO_SORT_FULL_ROTATION = 180f;
        private const float ADDITIONAL_WIDTH_SPACING = 100f;


        #region Initialisation

        /// <summary>
        /// Setup this class for first use - Gets the PanelsManager, links references and disables the object
        /// </summary>
        public void Initialise()
        {
            if(!_hasInitialised)
            {
                // Removes rows already under the row parent, so the list holds only rows this
                // script instantiates.
                foreach (Transform child in _rowParent)
                {
                    if (child.gameObject.GetComponent<PanelInterfaceListRow>() != null)
                    {
                        Destroy(child.gameObject);
                    }
                }

                // _panelsManager is set before LinkInterface because that call runs
                // UpdateInterface, which reads it.
                _panelsManager = PanelsManager.Instance;
                _panelsManager.LinkInterface(this);

                gameObject.SetActive(false);

                _hasInitialised = true;
            }
        }
        #endregion

        #region Update Visuals
        /// <summary>
        /// Update the Panel list visuals if a change has been made
        /// </summary>
        public void UpdateInterface()
        {
            if (_instantiatedRows == null)
            {
                _instantiatedRows = new List<PanelInterfaceListRow>();
            }

            // Every row is cleared first; rows left over when there are fewer panels than rows
            // stay unlinked and hidden.
            foreach (PanelInterfaceListRow row in _instantiatedRows)
            {
                row.UnlinkPanel();
            }

            int index = 0;
            foreach (BasePanelBehaviour panel in _panelsManager.GetAvailablePanelsSorted())
            {
                // Rows are reused by position, and new ones are created only past the end: with 3
                // rows and 5 panels, rows 0 to 2 are relinked and two more are instantiated.
                if (index >= _instantiatedRows.Count)
                {
                    PanelInterfaceListRow newRow = Instantiate(_panelRowPrefab, _rowParent);
                    // Must come before SetLinkedPanel, which reads the show and hide sprites from
                    // this interface.
                    newRow.LinkPanelsManagerInterface(this);
                    _instantiatedRows.Add(newRow);
                }

                _instantiatedRows[index].SetLinkedPanel(panel);
                panel.PanelTitleBar.PanelLockStateToggleChanged += _instantiatedRows[index].OnLockStateToggleValueChanged;

                index++;
            }
        }
        #endregion

        /// <summary>
        /// Sort all loaded Panels around the Player
        /// </summary>
        public void AutoSortAllPanels()
        {
            // A temporary pivot. Each panel is parented to it at _newPanelPos, and the pivot is
            // rotated about Y to swing the panel around it. The panel is then re-parented with its
            // world position kept, and the pivot is destroyed at the end.
            GameObject rotationSpace = new GameObject();

            _autoSortSpaceForMenu = DetermineRotation();
            float rotateBy = _autoSortSpaceForMenu;
            float subYOffset = 0;

            bool firstPannel = true;
            float distance = Vector3.Distance(transform.position, Camera.main.transform.position);
            int panelIndex = -1;

            Transform cam = Camera.main.transform;
            // When the interface is over 1 unit from the camera, the pivot sits at the camera;
            // otherwise it sits one unit in front of the interaction menu. Either way the y of
            // _newPanelPos is replaced just below by the menu height plus _startingRingHeight.
            if (distance > 1.0f)
            {
                rotationSpace.transform.position = cam.position;
                _newPanelPos =cam.position + new Vector3(cam.forward.x, cam.position.y, cam.forward.z);
            }
            else
            {
                rotationSpace.transform.position = InteractionMenuManager.Instance.transform.position + InteractionMenuManager.Instance.transform.forward;
                _newPanelPos = InteractionMenuManager.Instance.transform.position; 
            }

            rotationSpace.transform.rotation = Quaternion.Euler(Vector3.zero);
            _newPanelPos = new Vector3(_newPanelPos.x, InteractionMenuManager.Instance.transform.position.y + _startingRingHeight, _newPanelPos.z);

            foreach (BasePanelBehaviour panel in PanelsManager.Instance.AllPanels)
            {
                panelIndex++;

                if (panel.IsShowing && !panel.IsLocked)
                {
                    RectTransform rectTransform = panel.GetComponent<RectTransform>();

                    if (!firstPannel)
                    {
                        // Spacing in degrees comes from the panel's scaled width: width 500 at
                        // scale 0.001 gives 500 × 0.1 + 2 = 52. The first panel adds none.
                        _autoSortSpacing = rectTransform.sizeDelta.x * (rectTransform.localScale.x  * ADDITIONAL_WIDTH_SPACING) + 2;
                    }
                    else
                    {
                        _autoSortSpacing = 0;
                        firstPannel = false;
                    }

                    if (rectTransform.sizeDelta.y / SCREEN_TO_METERS_HEIGHT > subYOffset)
                        subYOffset = rectTransform.sizeDelta.y * rectTransform.localScale.x;

                    GameObject newPanel = panel.gameObject;
                    Transform t = newPanel.transform;

                    // Only panels active in the hierarchy are moved to the ring start and parented
                    // to the pivot; the others are still re-parented to the container below.
                    if (newPanel.activeInHierarchy)
                    {
                        t.position = _newPanelPos;
                        t.SetParent(rotationSpace.transform);
                    }

                    rotateBy += _autoSortSpacing;

                    // When the accumulated angle passes the ring's limit, the next ring starts
                    // higher by subYOffset, with a fresh starting angle computed from this panel's
                    // index onward.
                    if (rotateBy > _dynamicMaxWidth + _autoSortSpaceForMenu)
                    {
                        _newPanelPos += Vector3.up * subYOffset;
                        _autoSortSpaceForMenu = DetermineRotation(panelIndex);
                        rotateBy = _autoSortSpaceForMenu;

                        t.position = _newPanelPos;

                        subYOffset = 0;

                        _dynamicMaxWidth = AUTO_SORT_FULL_ROTATION;
                    }

                    // Transform.Rotate adds rotateBy to the pivot's current rotation rather than
                    // setting it.
                    rotationSpace.transform.Rotate(0, rotateBy, 0);
                    Vector3 pos = t.position;
                    t.SetParent(PanelTransformManager.Instance.PanelsContainer);

                    t.position = pos;
                }
            }

            Destroy(rotationSpace.gameObject);
        }

        /// <summary>
        /// Determine the amount to rotate the auto - sort panels target by to ensure even spread
        /// </summary>
        private float DetermineRotation(int panelStart = 0)
        {
            // Walks the showing, unlocked panels from panelStart and subtracts each half-width
            // after the first, in the same degree units as the spacing. It stops before the total
            // passes -90: with half-widths of 25 the total goes 0, -25, -50, -75, then -100
            // crosses, so -75 is returned.
            bool firstPanel = true;
            float currentRotation = 0;
            float itemWidth = 0;
            RectTransform rectTransform;

            BasePanelBehaviour[] panels = PanelsManager.Instance.AllPanels.ToArray();

            // panelStart indexes AllPanels, which includes panels that are hidden or locked.
            for (int i = panelStart; i < panels.Length; i++)
            {
                BasePanelBehaviour panel = panels[i];

                if (panel.IsShowing && !panel.IsLocked)
                {
                    rectTransform = panel.GetComponent<RectTransform>();
                    itemWidth = (rectTransform.sizeDelta.x / 2) * (rectTransform.localScale.x * ADDITIONAL_WIDTH_SPACING);

                    if (!firstPanel)
                    {
                        currentRotation -= itemWidth;
                    }
                    else
                    {
                        firstPanel = false;
                    }

                    if (currentRotation < -90)
                    {
                        return currentRotation + itemWidth;
                    }
                }
            }

            return currentRotation;
        }

        #region Unity Methods
        private void OnEnable()
        {
            // Refreshes the PDF selector each time the list is shown.
            PDFSelector.Instance.Refresh();
        }
        #endregion
    }
}
