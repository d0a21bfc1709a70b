/*
 * A label for a single mesh node. It shows the node's name, or a given name, and anchors itself to
 * the node's label point and bounds. It destroys itself when labels are hidden or the app returns
 * to the title. A coroutine that runs every frame hides its canvas and line while the node is
 * hidden or inactive in the hierarchy.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.Assembly;

namespace Tallafen.Guides.Labels
{
    public class NodeLabel : BaseLabel
    {
        #region Public Properties

        public MeshNodeViewModel ParentMeshNode { get; private set; }

        #endregion

        #region Public Methods

        public void Initialise(MeshNodeViewModel parentNode, string overwriteName = "")
        {
            Type = LabelType.Standard;

            ParentMeshNode = parentNode;

            // An empty overwriteName means the node's own name is used. The five-character "MESH_"
            // prefix is dropped, so "MESH_Bolt" becomes "Bolt". The label's GameObject is renamed
            // to match.
            if (overwriteName == "")
            {
                if (parentNode.name.StartsWith("MESH_"))
                {
                    name = parentNode.name.Remove(0, 5);
                }
                else
                {
                    name = parentNode.name;
                }
            }
            else
            {
                name = overwriteName;
            }

            LabelText.text = name;

            SetLabelPoints(parentNode.LabelPoint, parentNode.transform, parentNode.RendererBounds, parentNode.transform.lossyScale.x);

            // These subscriptions are removed again in OnDestroy.
            LabelsPanel.Instance.OnHideLabels += DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle += DestroyLabel;

            // Proto required code to let the label know when it shouldn't show
            StartCoroutine(MonitorActiveState());
        }

        // Proto required method
        private IEnumerator MonitorActiveState()
        {
            // The check runs once per frame and ends for good once the component is disabled,
            // since nothing restarts it.
            while (enabled)
            {
                Canvas.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                LineRenderer.enabled = !ParentMeshNode.IsHidden && ParentMeshNode.gameObject.activeInHierarchy;
                yield return null;
            }
        }

        #endregion

        #region Private Methods

        private void OnDestroy()
        {
            // Unsubscribing prevents the events from calling DestroyLabel on a destroyed label.
            LabelsPanel.Instance.OnHideLabels -= DestroyLabel;
            GuidesManager.Instance.OnReturnToTitle -= DestroyLabel;
        }

        #endregion
    }
}
