/*
 * Builds a hidden box object that matches the world bounds of one or more collider-bearing
 * renderers, and shows it in place of the detailed meshes when the cells call for it. Each covered
 * renderer gets a QuadTreeItem, whose found and lost events feed a per-cell count. Through this
 * count the container registers with a cell when its first item enters and unregisters when its
 * last leaves. EnableCheck and DisableCheck, called by cells and items, decide box visibility from
 * the parents' mesh and box flags.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;

namespace XR.QuadTree
{
    public class QuadTreeBoxContainer : MonoBehaviour
    {
        private GameObject _boxObject;
        private Renderer _meshRenderer;
        private Bounds _newMeshBounds;
        /// <summary>
        /// Maps each cell to how many of this container's items it currently holds.
        /// </summary>
        private readonly Dictionary<QuadTree, int> _quadTreeParentDictionary = new Dictionary<QuadTree, int>();

        /// <summary>
        /// Covers every MeshRenderer under the view model that has a Collider. Their renderers are
        /// turned off unless the layout is tabletop or no LayoutBehaviour instance exists.
        /// </summary>
        public void DetermineBoxSize(MeshNodeViewModel meshNodeVM, Transform rootParent)
        {
            _boxObject = Instantiate(Resources.Load("QuadTreeBox") as GameObject);
            _meshRenderer = _boxObject.GetComponent<MeshRenderer>();
            // hide until condition met
            _meshRenderer.enabled = false;

            // determine new size

            MeshRenderer[] childMRs = meshNodeVM.gameObject.GetComponentsInChildren<MeshRenderer>();
            bool initialIteration = true;

            foreach (MeshRenderer childMR in childMRs)
            {
                if (childMR.GetComponent<Collider>() == null)
                {
                    continue;
                }

                // The first qualifying renderer seeds the bounds; otherwise Encapsulate would also
                // stretch the box over whatever bounds the field held before.
                if (initialIteration)
                {
                    _newMeshBounds = childMR.bounds;
                }

                _newMeshBounds.Encapsulate(childMR.bounds);

                // also add QuadTreeItem to relevant objects
                QuadTreeItem QTIChild = childMR.gameObject.AddComponent<QuadTreeItem>();
                // disable renders only when appropriate to do so for mode
                if (LayoutBehaviour.Instance != null && !LayoutBehaviour.Instance.IsTableTop)
                {
                    childMR.enabled = false;
                }
                QTIChild.SetMeshRenderer(childMR);
                QTIChild.SetRootParent(rootParent);
                
                initialIteration = false;
            }

            // assign appropriate bounds
            _boxObject.transform.localScale = new Vector3(_newMeshBounds.size.x, _newMeshBounds.size.y, _newMeshBounds.size.z);
            _boxObject.transform.localPosition = _newMeshBounds.center;
            _boxObject.transform.SetParent(transform);

            // establish parent adding and removing hooks to QuadTree
            DetermineChildQuads();
        }
        /// <summary>
        /// Subscribes to every QuadTreeItem on this object or its children, so each one reports
        /// entering and leaving cells.
        /// </summary>
        private void DetermineChildQuads()
        {
            foreach (QuadTreeItem QTI in GetComponentsInChildren<QuadTreeItem>())
            {
                QTI.ParentFoundListener(FoundParent);
                QTI.ParentLostListener(LostParent);
            }
        }

        /// <summary>
        /// Single-renderer variant; it returns before creating a box when there is no Collider,
        /// since cells only detect objects through trigger contacts.
        /// </summary>
        public void DetermineBoxSize(Renderer MR, Transform rootParent)
        {
            // do not continue if the mesh renderer has no collider and therefore no way of indicating quad tree bounds
            if (MR.GetComponent<Collider>() == null)
            {
                return;
            }

            _boxObject = Instantiate(Resources.Load("QuadTreeBox") as GameObject);
            _meshRenderer = _boxObject.GetComponent<Renderer>();
            // hide until condition met
            _meshRenderer.enabled = false;

            // determine new size

            _newMeshBounds = MR.bounds;

            // also add QuadTreeItem to relevant objects
            QuadTreeItem QTIChild = MR.gameObject.AddComponent<QuadTreeItem>();
            // disable renders only when appropriate to do so for mode
            if (LayoutBehaviour.Instance != null && !LayoutBehaviour.Instance.IsTableTop)
            {
                MR.enabled = false;
            }
            QTIChild.SetMeshRenderer(MR);
            QTIChild.SetRootParent(rootParent);

            // assign appropriate bounds
            _boxObject.transform.localScale = new Vector3(_newMeshBounds.size.x, _newMeshBounds.size.y, _newMeshBounds.size.z);
            _boxObject.transform.localPosition = _newMeshBounds.center;
            _boxObject.transform.SetParent(transform);

            // establish parent adding and removing hooks to QuadTree
            DetermineParentQuads();
        }
        /// <summary>
        /// Only the QuadTreeItem on this container's own GameObject is subscribed here.
        /// </summary>
        private void DetermineParentQuads()
        {
            QuadTreeItem QTI = GetComponent<QuadTreeItem>();
            QTI.ParentFoundListener(FoundParent);
            QTI.ParentLostListener(LostParent);
        }

        private void RemoveListeners()
        {
            QuadTreeItem QTI = GetComponent<QuadTreeItem>();
            if (QTI)
            {
                QTI.RemoveListeners(FoundParent, LostParent);
            }
        }

        /// <summary>
        /// For example, two items entering cell A give a count of 2 but only one AddQuadTreeBox; A
        /// is unregistered only when the second item leaves.
        /// </summary>
        private void FoundParent(QuadTree parent)
        {
            if (!_quadTreeParentDictionary.ContainsKey(parent))
            {
                _quadTreeParentDictionary.Add(parent, 1);

                parent.AddQuadTreeBox(this);
            }
            else
            {
                _quadTreeParentDictionary[parent]++;
            }
        }
        private void LostParent(QuadTree parent)
        {
            if (_quadTreeParentDictionary.ContainsKey(parent))
            {
                _quadTreeParentDictionary[parent]--;

                if (_quadTreeParentDictionary[parent] == 0)
                {
                    _quadTreeParentDictionary.Remove(parent);

                    parent.RemoveQuadTreeBox(this);
                }
            }

            // With no parents left, DisableCheck finds no keys and hides the box.
            if (_quadTreeParentDictionary.Count == 0)
            {
                DisableCheck();
            }
        }

        public void ForceReset()
        {
            _quadTreeParentDictionary.Clear();

            DisableCheck();
        }

        public void EnableCheck()
        {
            if (_quadTreeParentDictionary.Count == 0)
            {
                _meshRenderer.enabled = false;

                return;
            }

            // Iterates over a copy because removing destroyed cells while enumerating the
            // dictionary itself would throw.
            foreach(QuadTree QT in new List<QuadTree>(_quadTreeParentDictionary.Keys))
            {
                if (QT == null)
                {
                    _quadTreeParentDictionary.Remove(QT);
                }
                else if (QT.MeshRenderingActive)
                {
                    // if detail should be displayed, box itself should be hidden
                    _meshRenderer.enabled = false;

                    return;
                }
            }

            // if no quad tree parent signals mesh rendering activity
            if (!_meshRenderer.enabled)
            {
                _meshRenderer.enabled = true;
            }
        }
        /// <summary>
        /// Hides the box unless some parent is box-active and none is mesh-active. For example,
        /// parents A with box rendering and B with neither leave okayToHide true, so the box stays
        /// as it is.
        /// </summary>
        public void DisableCheck()
        {
            bool okayToHide = false;

            foreach (QuadTree QT in _quadTreeParentDictionary.Keys)
            {
                if (QT.MeshRenderingActive)
                {
                    okayToHide = false;

                    break;
                }
                else if (QT.BoxRenderingActive)
                {
                    okayToHide = true;
                }
            }

            if (_meshRenderer != null && _meshRenderer.enabled && !okayToHide)
            {
                _meshRenderer.enabled = false;
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes only from the item on this object, so that item no longer calls into a
            // destroyed container.
            RemoveListeners();
        }
    }
}
