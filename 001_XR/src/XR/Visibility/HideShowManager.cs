/*
 * Supplies the concrete visibility manager, which announces a change to the CAD node of each child
 * view model and asks the minimap to redraw after hides and shows. HiddenItem is an empty marker
 * component that the base class attaches to renderers it switches off and destroys when they are
 * shown again.
 */
using System.Collections.Generic;
using XR.Assembly;
using XR.QuadTree;
using Solrelia.Minimap;
using UnityEngine;

namespace XR.Visibility
{
    public class HiddenItem : MonoBehaviour
    {

    }

    public class HideShowManager : BaseHideShowManager
    {
        #region Fields

        private MinimapManager _minimapManager;

        #endregion

        #region Protected Methods

        protected override void NotifyStateChanged(IEnumerable<MeshNodeViewModel> nodes, bool isHidden)
        {
            foreach (var node in nodes)
            {
                // Each child is announced with updateParents true, whatever the caller passed.
                AnnounceComponentHideShowStateChanged(node.gameObject, isHidden, true);
            }
        }

        #endregion

        #region Public Methods

        public override void Hide(GameObject component, bool updateParents = true, bool isUserInvoked = false)
        {
            base.Hide(component, updateParents, isUserInvoked);
            UpdateMinimapRender();
        }

        public override GameObject Show(bool isUserInvoked = false)
        {
            GameObject item = base.Show(isUserInvoked);
            // No redraw happens when nothing was hidden.
            if (item != null)
            {
                UpdateMinimapRender();
            }

            return item;
        }

        public override void Show(GameObject component, bool updateParents = true, bool isUserInvoked = false)
        {
            base.Show(component, updateParents, isUserInvoked);
            UpdateMinimapRender();
        }

        public override bool ShowAll(bool isUserInvoked = false)
        {
            bool result = base.ShowAll(isUserInvoked);

            // No redraw happens when ShowAll found no hidden objects.
            if (result)
            {
                UpdateMinimapRender();
            }

            return result;
        }

        private void UpdateMinimapRender()
        {
            // Cached on the first call that finds an instance. While none exists, each call looks
            // again and no redraw happens.
            if (_minimapManager == null)
            {
                _minimapManager = MinimapManager.Instance;
            }

            if (_minimapManager != null)
            {
                _minimapManager.UpdateMapRender();
            }
        }

        #endregion
    }
}
