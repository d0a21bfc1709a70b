/*
 * Extends the base CAD node with a cached thumbnail and a link to a guide node. For the top node,
 * GetThumbnail returns the assembly's thumbnail. For any other node it photographs the node's
 * transform, reuses that image until MarkForThumbnailRegeneration flags it stale, and passes the
 * result on to the guide node when one is set.
 */
using System.Threading.Tasks;
using Tallafen.Guides;
using UnityEngine;
using XR.ModelLoad;

namespace XR.Assembly
{
    /// <summary>
    /// For every node in the model tree, a corresponding CADNode is created.
    /// This structure replicates the information in the nodes, along with visibility states and naming information.
    /// </summary>
    public class CADNode : BaseCADNode
    {
        private Sprite _thumbnail;

        private bool _regenerateThumbnail = true;

        #region Accessors

        public GuideAssemblyNode GuidesNodeComponent { get; private set; }

        #endregion Accessors

        #region Constructor
        public CADNode(string name, string objName, int[] nodeRef, CADNode parent, CADAssembly assembly, NodeType type)
            : base(name, objName, nodeRef, parent, assembly, type)
        {
        }
        #endregion Constructor

        #region .

        public void SetGuidesNodeComponent(Tallafen.Guides.GuideAssemblyNode nodeComponent)
        {
            GuidesNodeComponent = nodeComponent;
        }

        public async Task<Sprite> GetThumbnail()
        {
            if (Assembly.TopNode == this)
            {
                if (GuidesNodeComponent != null)
                {
                    GuidesNodeComponent.SetThumbnail(Assembly.Thumbnail);
                }
                return Assembly.Thumbnail;
            }

            // The flag starts true, so the first call for a node always takes a new photograph.
            if (_thumbnail == null || _regenerateThumbnail)
            {
                _thumbnail = await NodePhotographer.Instance.GetThumbnail(Transform, false);
                _regenerateThumbnail = false;
            }

            if (GuidesNodeComponent != null)
            {
                GuidesNodeComponent.SetThumbnail(_thumbnail);
            }

            return _thumbnail;
        }

        public void MarkForThumbnailRegeneration()
        {
            _regenerateThumbnail = true;
            // The renderer list of an existing outline is refreshed along with the flag. Nodes
            // that have never created an outline skip this step.
            if (_outline != null) _outline.UpdateRenderers();
        }

        #endregion

        #region .Protected
        /// <summary>
        /// The base class calls this when the node's visibility changes from another state to
        /// Visible. The node's game object is then removed from the hide/show manager's hidden set,
        /// if a manager exists.
        /// </summary>
        protected override void RemoveFromHidden()
        {
            if (XR.Visibility.BaseHideShowManager.Instance != null)
            {
                XR.Visibility.BaseHideShowManager.Instance.RemoveFromHiddenStructsIfPresent(Transform.gameObject);
            }

        }
        #endregion
    }
}
