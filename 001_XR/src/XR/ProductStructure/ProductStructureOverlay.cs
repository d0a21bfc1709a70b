/*
 * Drives the product structure list in the VR overlay. It switches one ScrollRect between the
 * structure tree container and the search results container, and tracks which one is shown in
 * _currentDisplayMode. UpdateScrollViewContent reads that mode to decide which active node list
 * goes to the scroll view visibility handler, so every path that changes the mode or the list
 * calls it afterwards. It also edits outline colours through a single colour picker: live changes
 * recolour only the chosen row's node, and the change is committed when the picker closes.
 * Confirming a colour records an undo action.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.Utility;
using XR.Visibility;
using Solrelia.UI;
using XR.UI;
using XR.UndoRedo;
using XR.ProductionLayout;
using Tallafen.Guides;
using XR.Keyboard;
using Tallafen.Guides.UI;

namespace XR.ProductStructure
{
    public class ProductStructureOverlay : BaseProductStructureOverlay
    {
        /// <summary>
        /// Indentation amount the base class uses for nested rows in this overlay.
        /// </summary>
        protected override int INDENT_VALUE => 20;

        [SerializeField] private ScrollRect _mainScrollRect = null;
        [SerializeField] private GameObject _backToModelListingButton = null;
        [SerializeField] private Button _clearSearchButton = null;

        [Header("Colour Panel")]
        [SerializeField] private ProductStructureColorPicker _colorPicker = null;
        [SerializeField] private RectTransform _colorPickerRect = null;

        [Header("Scroll View Content Visibility Handler")]
        [SerializeField] private ScrollViewContentVisibilityHandler _scrollViewContentVisibilityHandler = null;
        [SerializeField] private RectTransform _scrollViewViewport = null;
        [SerializeField] private Scrollbar _scrollVerticalScrollbar = null;

        /// <summary>
        /// Only Structure and SearchResults have a container and scroll content wired in
        /// ChangeDisplayMode; the other values hide both containers.
        /// </summary>
        private enum DisplayMode
        {
            None,
            Structure,
            SearchResults,
            Groups
        }

        /// <summary>
        /// Starting at None makes the first ChangeDisplayMode(Structure) in Initialise pass the
        /// equality check and actually wire the containers.
        /// </summary>
        private DisplayMode _currentDisplayMode = DisplayMode.None;
        /// <summary>
        /// The row whose outline the picker is editing. It is set in ShowColourPicker and cleared
        /// in HideColorPicker, and null means a close has nothing to commit.
        /// </summary>
        private ProductStructurePanelNode _currentColourPickerTarget;

        #region Initialisation
        /// <summary>
        /// The clear button starts hidden because the search text is treated as empty. The handler
        /// gets its viewport and scrollbar before any content is pushed, and the structure view
        /// becomes current.
        /// </summary>
        public override void Initialise()
        {
            if (!_initialized)
            {
                base.Initialise();
                SetSearchButtonStates(string.Empty);
                _scrollViewContentVisibilityHandler.SetViewArea(_scrollViewViewport, _scrollVerticalScrollbar);
                ChangeDisplayMode(DisplayMode.Structure);
            }
        }
        #endregion

        #region Visibility
        /// <summary>
        /// The picker panel is hidden every time the overlay is shown, and it is hidden before the
        /// close callback is reclaimed.
        /// </summary>
        public override void SetVisibility(bool visibility)
        {
            gameObject.SetActive(visibility);
            base.SetVisibility(visibility);

            if (visibility)
            {
                // In a production layout the back button depends only on whether guides are
                // active. Otherwise it is hidden once an assembly is current or available, and in
                // any other case it is left as it was.
                if (ProductionLayoutManager.Instance != null)
                {
                    _backToModelListingButton.SetActive(GuidesManager.Instance == null);
                }
                else if (AssemblyDictionary.Instance != null && (_currentAssembly != null || AssemblyDictionary.Instance.GetAssembly() != null))
                {
                    _backToModelListingButton.SetActive(false);
                }

                _colorPickerRect.gameObject.SetActive(false);
            }
            SetColourPickerControl(visibility);
        }
        #endregion

        #region Selection and Expanding
        /// <summary>
        /// In guides author mode, selecting a row opens the info panel. If the row has a guides
        /// component, that component is shown; if not, the nearest GuideAssembly above the node's
        /// transform is shown along with the transform.
        /// </summary>
        public override void SelectNode(ProductStructurePanelNode panelNode)
        {
            base.SelectNode(panelNode);

            if (_selectedNode != null && GuidesManager.Instance != null && GuidesManager.Instance.IsAuthorMode)
            {
                if (_selectedNode.GuidesNodeComponent != null)
                {
                    AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(_selectedNode.GuidesNodeComponent, true);
                }
                else
                { 
                    AuthorMenuInfoPanel.Instance.ShowInfoForNode(_selectedNode.Transform.GetComponentInParent<GuideAssembly>(), _selectedNode.Transform);
                }
            }
        }

        #region Expanding
        /// <summary>
        /// Expanding or collapsing changes which rows are active, so the visibility handler is
        /// given a fresh list.
        /// </summary>
        public override void ExpandNode(ProductStructurePanelNode panelNode, bool updateColours = false)
        {
            base.ExpandNode(panelNode, updateColours);
            UpdateScrollViewContent();
        }

        public override void CollapseNode(ProductStructurePanelNode panelNode)
        {
            base.CollapseNode(panelNode);
            UpdateScrollViewContent();
        }

        /// <summary>
        /// Whenever a guides manager exists, expansion is allowed whatever the base rule says.
        /// </summary>
        protected override bool CanExpandNode => GuidesManager.Instance != null || base.CanExpandNode;
        #endregion
        #endregion

        #region Functionality
        public override void EnsureNodeIsVisible(CADNode node)
        {
            base.EnsureNodeIsVisible(node);
            // After the base handling, scrolls the main view so the node's row is in view.
            _mainScrollRect.BringChildIntoView(node.PanelNode.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Hiding is turned off whenever a guides manager exists, even if the base would allow it.
        /// </summary>
        protected override bool CanHideNode => GuidesManager.Instance == null && base.CanHideNode;

        /// <summary>
        /// Empty text goes through ClearSearch, which also resets the base search state. The empty
        /// branch of SearchNodes does not do that.
        /// </summary>
        public void Search()
        {
            if (string.IsNullOrEmpty(_searchInputField.text))
            {
                ClearSearch();
                return;
            }

            SearchNodes(_searchInputField.text);
        }

        /// <summary>
        /// The empty case returns to the structure view without calling the base search or clear,
        /// so any old search results stay in the base lists.
        /// </summary>
        public override void SearchNodes(string searchString)
        {
            if (string.IsNullOrEmpty(searchString))
            {
                ChangeDisplayMode(DisplayMode.Structure);
                SetSearchButtonStates(searchString);
                UpdateScrollViewContent();
                return;
            }
            else
            {
                // Order matters here. The base fills the search results first and the mode
                // switches next, because UpdateScrollViewContent picks its list by mode.
                // Refreshing before the switch would push the structure list on the first search.
                base.SearchNodes(searchString);
                SetSearchButtonStates(searchString);
                HideColorPicker(false);
                ChangeDisplayMode(DisplayMode.SearchResults);
                UpdateScrollViewContent();
            }
        }

        /// <summary>
        /// Does nothing while _clearing is set. Otherwise it hides the clear button, clears in the
        /// base, returns to the structure view, refreshes the handler and closes the picker without
        /// a close button press.
        /// </summary>
        public override void ClearSearch()
        {
            if (!_clearing)
            {
                SetSearchButtonStates(string.Empty);
                base.ClearSearch();
                ChangeDisplayMode(DisplayMode.Structure);
                UpdateScrollViewContent();
                HideColorPicker(false);
            }
        }

        /// <summary>
        /// Rebinds the shared picker to this row. It closes the current picker, claims the close
        /// callback and drops old value listeners, so the previous row's live preview cannot keep
        /// recolouring.
        /// </summary>
        public override void ShowColourPicker(ProductStructurePanelNode node)
        {
            _colorPicker.CloseColorPicker();
            _colorPicker.OnColorPickerClosed = HideColorPicker;

            _colorPicker.OnValueChanged.RemoveAllListeners();

            _currentColourPickerTarget = node;

            // Puts the picker at the row's world position, sets its anchored x to 0, and moves it
            // 2 units along local negative z.
            _colorPickerRect.position = node.transform.position;
            _colorPickerRect.anchoredPosition = new Vector2(0, _colorPickerRect.anchoredPosition.y);
            _colorPickerRect.localPosition -= new Vector3(0, 0, 2);

            // Captured once per opening. Every confirmation in this session uses it as the undo
            // "old" colour.
            Color originalColour = node.PairedNode.GetOutlineEffectColour(false);
            _colorPicker.SetColorPicker(originalColour, true);

            // On confirm, the same arguments go to both the undo manager and the optional
            // listener.
            _colorPicker.ShowColorPicker(false, (colour)=> {
                UndoManager.Instance.Add(new OutlineColourAction(node.PairedNode.Assembly.InstanceId, node.PairedNode.NodeRefString, colour.ToRGBString(), originalColour.ToRGBString(), node.PairedNode.DisplayName));
                UndoManager.Instance.SetState(true);
                ApplicationManager.Instance.UndoActionListener?.OutlineColour(node.PairedNode.Assembly.InstanceId, node.PairedNode.NodeRefString, colour.ToRGBString(), originalColour.ToRGBString(), node.PairedNode.DisplayName);
            });

            // A live preview that recolours only this row's node. Committing and networking the
            // colour happen in HideColorPicker.
            _colorPicker.OnValueChanged.AddListener((color) =>
            {
                node.SetOutlineEffectColour(color);
            });
        }

        /// <summary>
        /// Commits only when the colour changed, a target is set and this client is host. The row's
        /// OnConfirmColourChange applies the colour and sends it through the manager. The
        /// panelCloseButtonPressed argument is not read here. Clearing the listeners and the target
        /// afterwards means a later close cannot commit again.
        /// </summary>
        public void HideColorPicker(bool panelCloseButtonPressed)
        {
            _colorPickerRect.gameObject.SetActive(false);

            if (_colorPicker.ColorChanged && _currentColourPickerTarget != null && _isHost)
            {
                _currentColourPickerTarget.OnConfirmColourChange(_colorPicker.CurrentColor);
            }

            _colorPicker.OnValueChanged.RemoveAllListeners();
            _currentColourPickerTarget = null;
        }

        public void SetSearchButtonStates(string searchBarText)
        {
            // The clear button shows only while there is search text. For example, "" or null
            // hides it.
            _clearSearchButton.gameObject.SetActive(!string.IsNullOrEmpty(searchBarText));
        }
        #endregion

        #region Model Listing
        public override void ShowModelListing()
        {
            // Closes and possibly commits any open row picker before the model listing replaces
            // the view.
            HideColorPicker(false);
            base.ShowModelListing();
        }
        #endregion

        #region Input
        public void OnInputFieldSelected()
        {
            // Each selection adds one handler, and OnKeyboardClosed removes itself after running,
            // so each selection leads to one search when the keyboard closes.
            ApplicationManager.Instance.KeyboardVM.KeyboardClosed += OnKeyboardClosed;
        }
        #endregion

        #region Display Mode Operations
        private void ChangeDisplayMode(DisplayMode newDisplayMode)
        {
            // Calling again with the same mode returns at once and leaves the containers and
            // scroll content untouched.
            if (_currentDisplayMode == newDisplayMode)
            {
                return;
            }

            _currentDisplayMode = newDisplayMode;

            _nodeContainer.gameObject.SetActive(_currentDisplayMode == DisplayMode.Structure);
            _searchNodeContainer.gameObject.SetActive(_currentDisplayMode == DisplayMode.SearchResults);

            switch (_currentDisplayMode)
            {
                case DisplayMode.Structure:
                    // The ScrollRect must scroll whichever container is active, or dragging would
                    // move the hidden list.
                    _mainScrollRect.content = _nodeContainer.GetComponent<RectTransform>();
                    break;
                case DisplayMode.SearchResults:
                    _mainScrollRect.content = _searchNodeContainer.GetComponent<RectTransform>();
                    break;
            }
        }
        #endregion

        #region Callback Receipt
        private void OnKeyboardClosed(KeyboardViewModel keyboardVM)
        {
            // Searches with the text typed on the virtual keyboard. An empty result goes back to
            // the structure view through SearchNodes.
            SearchNodes(_searchInputField.text);
            ApplicationManager.Instance.KeyboardVM.KeyboardClosed -= OnKeyboardClosed;
        }
        #endregion

        #region Helper Methods
        /// <summary>
        /// When the overlay is shown, this reclaims the picker's close callback for
        /// HideColorPicker. When it is hidden, the callback is left as it was.
        /// </summary>
        private void SetColourPickerControl(bool inControl)
        {
            if (inControl)
            {
                _colorPicker.OnColorPickerClosed = HideColorPicker;
            }
        }

        private void UpdateScrollViewContent()
        {
            switch (_currentDisplayMode)
            {
                case DisplayMode.Structure:
                    // A new list is handed over each time, so later changes to _activeNodes do not
                    // change what the handler holds until the next refresh. The elements
                    // themselves are shared.
                    _scrollViewContentVisibilityHandler.SetViewContent(new List<ScrollViewElementActiveStateHandler>(_activeNodes));
                    break;
                case DisplayMode.SearchResults:
                    _scrollViewContentVisibilityHandler.SetViewContent(new List<ScrollViewElementActiveStateHandler>(_activeSearchNodes));
                    break;
                // None and Groups push nothing, so the handler keeps its previous content.
                default:
                    break;
            }
        }
        #endregion
    }
}
