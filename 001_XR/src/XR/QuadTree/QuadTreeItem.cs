/*
 * Tracks which cells contain this object and raises found and lost callbacks when a cell is first
 * added or removed. It switches the assigned renderer: shown when outside every cell or when any
 * containing cell is mesh-active, and hidden otherwise. A HiddenItem component on the same object
 * stops every path here from turning the renderer back on. SetMeshRenderer must be called before
 * any check runs.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;
using XR.Visibility;

namespace XR.QuadTree
{
    public class QuadTreeItem : MonoBehaviour
    {
        /// <summary>
        /// Holds each cell at most once, because AddParent skips cells already present.
        /// </summary>
        [FormerlySerializedAs("QuadTreeParentCollection"), SerializeField] private List<QuadTree> _quadTreeParentCollection = new List<QuadTree>();
        /// <summary>
        /// True only after DisableCheck has hidden the renderer; cleared on every path that
        /// restores it, even when a HiddenItem keeps it off.
        /// </summary>
        public bool RendererDisabled
        {
            get; private set;
        }
        public Transform RootParent
        {
            get; private set;
        }
        private Renderer _meshRenderer;

        private System.Action<QuadTree> _quadTreeParentFound;
        private System.Action<QuadTree> _quadTreeParentLost;

        public void SetRootParent(Transform transform)
        {
            RootParent = transform;
        }
        public void SetMeshRenderer(Renderer meshRenderer)
        {
            _meshRenderer = meshRenderer;
        }

        public void ParentFoundListener(System.Action<QuadTree> listener)
        {
            _quadTreeParentFound += listener;
        }
        public void ParentLostListener(System.Action<QuadTree> listener)
        {
            _quadTreeParentLost += listener;
        }
        public void RemoveListeners(System.Action<QuadTree> quadTreeParentFoundListener, System.Action<QuadTree> quadTreeParentLostListener)
        {
            _quadTreeParentFound -= quadTreeParentFoundListener;
            _quadTreeParentLost -= quadTreeParentLostListener;
        }

        public void AddParent(QuadTree parent)
        {
            if (!_quadTreeParentCollection.Contains(parent))
            {
                _quadTreeParentCollection.Add(parent);

                // Raised only on a cell's first addition, which keeps the box container's per-cell
                // count accurate.
                _quadTreeParentFound?.Invoke(parent);
            }
        }
        public void ForgetParent(QuadTree parent)
        {
            if (_quadTreeParentCollection.Contains(parent))
            {
                _quadTreeParentCollection.Remove(parent);

                _quadTreeParentLost?.Invoke(parent);
            }

            // Leaving the last cell restores the renderer, since no cell is left to decide
            // visibility.
            if (_quadTreeParentCollection.Count == 0)
            {
                // only enable after remain outside of all renderers, if not disabled via visibility door influence
                if (!TryGetComponent(out HiddenItem HI))
                {
                    _meshRenderer.enabled = true;
                }
                RendererDisabled = false;
            }
        }

        /// <summary>
        /// Returns the list itself rather than a copy, so changes by a caller alter this item's
        /// membership.
        /// </summary>
        public List<QuadTree> GetCurrentQuadTreeParentCollection()
        {
            return _quadTreeParentCollection;
        }

        public void EnableCheck()
        {
            // show mesh renderer unless already activated or if disabled via visibility door influence
            if (!_meshRenderer.enabled)
            {
                if (!TryGetComponent(out HiddenItem HI))
                {
                    _meshRenderer.enabled = true;
                }
                RendererDisabled = false;
            }
        }
        public void DisableCheck()
        {
            // if not within any renderers have renderer disabled manually here, to ensure all checks are performed
            if (_quadTreeParentCollection.Count == 0)
            {
                // only enable after remain outside of all renderers, if not disabled via visibility door influence
                if (!TryGetComponent(out HiddenItem HI))
                {
                    _meshRenderer.enabled = true;
                }
                RendererDisabled = false;

                return;
            }

            // Any mesh-active cell leaves the renderer as it is; only when every containing cell
            // lacks mesh mode is it hidden.
            foreach (QuadTree QT in _quadTreeParentCollection)
            {
                if (QT.MeshRenderingActive)
                {
                    return;
                }
            }

            _meshRenderer.enabled = false;
            RendererDisabled = true;
        }

        /// <summary>
        /// Asks the box container on the parent transform to re-check, using the same rule as the
        /// container's DisableCheck: show only if some cell is box-active and none is mesh-active.
        /// </summary>
        public void DisableBoxBoundsCheck()
        {
            if (!transform.parent.TryGetComponent(out QuadTreeBoxContainer QTB))
            {
                return;
            }

            if (_quadTreeParentCollection.Count == 0)
            {
                // Outside all cells, the container's EnableCheck still hides the box when the
                // container itself has no parents.
                if (GetComponent<HiddenItem>() == null && !RendererDisabled)
                {
                    QTB.EnableCheck();
                }
                return;
            }

            bool okayToEnable = false;

            foreach (QuadTree QT in _quadTreeParentCollection)
            {
                if (QT.MeshRenderingActive)
                {
                    okayToEnable = false;

                    break;
                }
                else if (QT.BoxRenderingActive)
                {
                    okayToEnable = true;
                }
            }

            if (okayToEnable)
            {
                QTB.EnableCheck();
            }
            else
            {
                QTB.DisableCheck();
            }
        }

        /// <summary>
        /// Clears membership without raising lost events, so box containers keep their counts.
        /// </summary>
        public void ForceReset()
        {
            _quadTreeParentCollection.Clear();

            if (_meshRenderer != null)
            {
                // only enable after remain outside of all renderers, if not disabled via visibility door influence
                if (!TryGetComponent(out HiddenItem HI))
                {
                    _meshRenderer.enabled = true;
                }
                RendererDisabled = false;
            }
        }

        private void OnDisable()
        {
            // Iterates over a copy because entries are removed inside the loop; inactive cells are
            // skipped because their own OnDisable has already cleared their contents.
            foreach (QuadTree QT in new List<QuadTree>(_quadTreeParentCollection))
            {
                if (QT != null && QT.gameObject.activeInHierarchy)
                {
                    QT.ForgetChild(this);
                }
                // Raising lost for each removed cell lets box containers lower their counts and
                // unregister.
                if (_quadTreeParentCollection.Remove(QT))
                {
                    _quadTreeParentLost?.Invoke(QT);
                }
            }
            _quadTreeParentCollection.Clear();

            if (_meshRenderer != null)
            {
                // only enable after remain outside of all renderers, if not disabled via visibility door influence
                if (!TryGetComponent(out HiddenItem HI))
                {
                    _meshRenderer.enabled = true;
                }
                RendererDisabled = false;
            }
        }

        private void OnDestroy()
        {
            // Only tells active cells to drop this item; no lost events are raised here.
            foreach (QuadTree QT in _quadTreeParentCollection)
            {
                if (QT != null && QT.gameObject.activeInHierarchy)
                {
                    QT.ForgetChild(this);
                }
            }
        }
    }
}
