/*
 * A UI row in the PMI tree list, bound to one PMIElement whose name, depth indent and visibility
 * state it shows. Rows are linked into a parent/child tree. Expanding or collapsing a row shows or
 * hides its descendants recursively, and a descendant shows only when every row above it is
 * expanded. The row listens to the element's events between LinkElementRow and UnlinkElementRow,
 * and UnlinkElementRow returns it to a hidden, unlinked state.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SELVOTIA
{
    public class PMIElementRow : MonoBehaviour
    {
        private enum PMIExpandState
        {
            None,
            Expanded,
            Collapsed,
        }

        [SerializeField] TextMeshProUGUI _pmiElementText;
        [SerializeField] LayoutElement _indentOffsetElement;

        [Header("Expand PMI State")]
        [SerializeField] GameObject _expandState;
        [SerializeField] Image _expandStateImage;
        [SerializeField] Sprite _expandedSprite;
        [SerializeField] Sprite _collapsedSprite;

        [Header("PMI State Visuals")]
        [SerializeField] Image _toggleOnImage;
        [SerializeField] Sprite _allOnSprite;
        [SerializeField] Sprite _mixedSprite;

        /// <summary>
        /// Indent width per tree level, so depth 3 gives 45.
        /// </summary>
        const int indentValue = 15;

        List<PMIElementRow> _childElementRows = new List<PMIElementRow>();
        PMIElement _pmiElement;
        /// <summary>
        /// None means the row has no child rows and its arrow is hidden. Only Collapsed and
        /// Expanded are ever toggled.
        /// </summary>
        PMIElementRow.PMIExpandState ElementExpandState { get; set; }

        PMIElementRow _parentElementRow;
        public PMIElementRow ParentElementRow { get { return _parentElementRow; } }

        /// <summary>
        /// Subscribes to the element's events; UnlinkElementRow removes these handlers. Root rows
        /// are made visible at once, while other rows keep their active state until a parent
        /// expands.
        /// </summary>
        public void LinkElementRow(PMIElement pmiElement, bool rootElement = false)
        {
            _pmiElement = pmiElement;
            _pmiElement.ElementVisibilityStateChanged += PMIElementVisibilityStateChanged;
            _pmiElement.ElementRowVisibilityChanged += PMIRowVisibilityChanged;

            // This indent is replaced when the row is then attached to a parent, because
            // SetParentElementRow counts parent rows instead of using PMIDepth.
            _indentOffsetElement.preferredWidth = pmiElement.PMIDepth * indentValue;

            _pmiElementText.text = _pmiElement.PMIElementName;

            if (pmiElement.ChildElements != null && pmiElement.ChildElements.Count > 0)
            {
                // Only the arrow sprite is set here; ElementExpandState itself becomes Collapsed
                // in AddChildElementRow.
                PMIRowExpandStateChanged(PMIExpandState.Collapsed);
            }

            PMIElementVisibilityStateChanged(_pmiElement.ElementVisibilityState);
            
            if(rootElement)
            {
                PMIRowVisibilityChanged(true);
            }
        }

        public void UnlinkElementRow()
        {
            if (_pmiElement != null)
            {
                _pmiElement.ElementVisibilityStateChanged -= PMIElementVisibilityStateChanged;
                _pmiElement.ElementRowVisibilityChanged -= PMIRowVisibilityChanged;

                _pmiElement = null;
            }

            _parentElementRow = null;

            // Child rows are only dropped from the list; they are not unlinked or hidden here.
            _childElementRows.Clear();

            _expandState.SetActive(false);
            ElementExpandState = PMIExpandState.None;

            gameObject.SetActive(false);
        }

        public void SetParentElementRow(PMIElementRow parentRow)
        {
            _parentElementRow = parentRow;

            // Depth is the number of ancestors, found by walking ParentElementRow up to the root.
            // A row under a child of the root has depth 2 and indent 30. The parent's own link
            // must already be set for the count to be right.
            int parentDepth = 0;
            PMIElementRow pmiElementRow = _parentElementRow;
            while(pmiElementRow != null)
            {
                parentDepth++;
                pmiElementRow = pmiElementRow.ParentElementRow;
            }

            _indentOffsetElement.preferredWidth = parentDepth * indentValue;
        }

        public void AddChildElementRow(PMIElementRow childRow)
        {
            _childElementRows.Add(childRow);
            // Marks this row as expandable but does not redraw its arrow or show the child; the
            // child stays as it is until a toggle or refresh.
            ElementExpandState = PMIExpandState.Collapsed;
            childRow.SetParentElementRow(this);
        }

        public void OnPMIElementVisibilityPressed()
        {
            if (_pmiElement != null)
            {
                // Flips the element's enabled flag. The row's icon updates through the
                // ElementVisibilityStateChanged event rather than here.
                _pmiElement.PMIElementVisibilityChanged(!_pmiElement.PMIElementEnabled);
            }
        }

        /// <summary>
        /// On Click the expand the PMI state is updated and any elements that are expanded to show their children will be collapsed too
        /// </summary>
        public void OnExpandPMIStatePresssed()
        {
            if (_pmiElement != null)
            {
                PMIExpandStateChanged();
            }
        }

        /// <summary>
        /// Redraws this row's arrow and re-applies visibility to the whole subtree, showing
        /// children only if this row is expanded.
        /// </summary>
        public void RefreshPMIExpandState()
        {
            PMIRowExpandStateChanged(ElementExpandState);

            if(_childElementRows != null && _childElementRows.Count > 0)
            {
                for(int i = 0; i < _childElementRows.Count; i++)
                {
                    _childElementRows[i].ParentPMIExpandStateChanged(ElementExpandState == PMIExpandState.Expanded, true);
                }
            }
        }

        /// <summary>
        /// Shows or hides this row, then passes the change down. Hiding reaches every descendant,
        /// while showing continues only through expanded rows. Example: A is expanded, its child B
        /// is collapsed, and C is B's child. Collapsing A hides B and C; expanding A again shows B
        /// but leaves C hidden.
        /// </summary>
        public void ParentPMIExpandStateChanged(bool isOn, bool fullyHierarchyRefresh = false)
        {
            PMIRowVisibilityChanged(isOn);

            if (fullyHierarchyRefresh)
            {
                PMIRowExpandStateChanged(ElementExpandState);
                // On a full refresh each row also redraws its arrow. Its children are shown only
                // if the row itself is shown and expanded.
                isOn = isOn && ElementExpandState == PMIExpandState.Expanded;
            }

            if (isOn)
            {
                if (ElementExpandState == PMIExpandState.Expanded && _childElementRows != null && _childElementRows.Count > 0)
                {
                    for (int i = 0; i < _childElementRows.Count; i++)
                    {
                        _childElementRows[i].ParentPMIExpandStateChanged(isOn, fullyHierarchyRefresh);
                    }
                }
            }
            else
            {
                if (_childElementRows != null && _childElementRows.Count > 0)
                {
                    for (int i = 0; i < _childElementRows.Count; i++)
                    {
                        _childElementRows[i].ParentPMIExpandStateChanged(isOn, fullyHierarchyRefresh);
                    }
                }
            }
        }

        public void PMIExpandStateChanged()
        {
            // A row in the None state is not toggled, and the redraw below keeps its arrow hidden.
            if (ElementExpandState == PMIExpandState.Collapsed)
            {
                ElementExpandState = PMIExpandState.Expanded;
            }
            else if (ElementExpandState == PMIExpandState.Expanded)
            {
                ElementExpandState = PMIExpandState.Collapsed;
            }

            PMIRowExpandStateChanged(ElementExpandState);

            if (_childElementRows != null && _childElementRows.Count > 0)
            {
                for (int i = 0; i < _childElementRows.Count; i++)
                {
                    _childElementRows[i].ParentPMIExpandStateChanged(ElementExpandState == PMIExpandState.Expanded);
                }
            }
        }

        void PMIElementVisibilityStateChanged(PMIElement.PMIElementVisibilityState newVisibilityState)
        {
            // The image is activated first, so an On or Mixed state shows the icon again after Off
            // hid it.
            _toggleOnImage.gameObject.SetActive(true);
            switch (newVisibilityState)
            {
                case PMIElement.PMIElementVisibilityState.On:
                    _toggleOnImage.sprite = _allOnSprite;
                    break;
                case PMIElement.PMIElementVisibilityState.Off:
                    _toggleOnImage.gameObject.SetActive(false);
                    break;
                case PMIElement.PMIElementVisibilityState.Mixed:
                    _toggleOnImage.sprite = _mixedSprite;
                    break;
                default:
                    break;
            }
        }

        void PMIRowExpandStateChanged(PMIElementRow.PMIExpandState newExpandedState)
        {
            // Same pattern as the visibility icon: the arrow is shown again before None can hide
            // it.
            _expandState.SetActive(true);
            switch (newExpandedState)
            {
                case PMIElementRow.PMIExpandState.None:
                    _expandState.SetActive(false);
                    break;
                case PMIElementRow.PMIExpandState.Expanded:
                    _expandStateImage.sprite = _expandedSprite;
                    break;
                case PMIElementRow.PMIExpandState.Collapsed:
                    _expandStateImage.sprite = _collapsedSprite;
                    break;
                default:
                    break;
            }
        }

        void PMIRowVisibilityChanged(bool isVisible)
        {
            this.gameObject.SetActive(isVisible);
        }
    }
}
