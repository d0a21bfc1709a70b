/*
 * Attaches CAD data to a Unity game object: serialized bounds, scale and naming, plus a link to
 * its CADNode that is filled in lazily through the assembly. Bounds come from one of two places.
 * RecalculateBounds measures the object's own renderer, or else the non-empty renderers on the
 * CADModel layer. SelfGenerateBounds merges CADModel-layer renderers and marks the object as a
 * manikin, so it no longer resolves an assembly node and gets its own outline component. Clone
 * copies another instance's values, scaled by a factor, and SetAssembly accepts the first assembly
 * only.
 */
using TS_Outlines;
using UnityEngine;
using XR.Visibility;

namespace XR.Assembly
{
    /// <summary>
    /// A mesh refers to an asset used to display a CAD structure - a mesh node is a Unity Gameobject.
    /// </summary>
    public class BaseMeshNodeViewModel : MonoBehaviour, IOutlinable
    {
        #region Accessors

        public string Name => AssemblyNode.Name;

        /// <summary>
        /// field: SerializeField makes Unity serialize the hidden backing field of the
        /// auto-property, so the value persists with the object.
        /// </summary>
        [field: SerializeField]
        public Vector3 CentreR { get; set; }

        [field: SerializeField]
        public Vector3 GlobalScale { get; set; }

        [field: SerializeField]
        public string InstanceName { get; private set; }

        [field: SerializeField]
        public Bounds MeshBounds { get; set; }

        [field: SerializeField]
        public Bounds RendererBounds { get; set; }

        /// <summary>
        /// Set only by RecalculateBounds, even when that call leaves the stored bounds unchanged
        /// because the measured size was zero.
        /// </summary>
        public bool BoundsRecalculated { get; private set; }

        public Vector3 ViewRotation { get; set; }
        public CADAssembly Assembly { get; private set; }

        public int[] NodeRef => _nodeRef;

        public CADNode AssemblyNode
        {
            get
            {
                // Resolution works through a callback: SetNodeVM on the found node calls
                // SetAssemblyNode on this object, which fills _node before it is returned.
                // Assembly must already be set. If GetNode finds nothing, the result is null and
                // the lookup repeats on the next read. Manikins never look the node up.
                if (_node == null && !_isManikin)
                {
                    Assembly.GetNode(transform)?.SetNodeVM(this as MeshNodeViewModel);
                }

                return _node;
            }
        }
        #endregion Accessors

        #region .Public

        /// <summary>
        /// Copies properties from the original to the current instance.
        /// </summary>
        /// <param name="original">The object to copy</param>
        /// <param name="scale">The scale fraction to apply to bounds and renderer</param>
        /// <returns>The current (to follow builder pattern).</returns>
        internal MeshNodeViewModel Clone(MeshNodeViewModel original, float scale)
        {
            CentreR = original.CentreR;
            // Bounds centres and extents are scaled by the same factor. For example, with scale
            // 0.1, a centre of (10,0,0) and extents of (5,5,5) become (1,0,0) and (0.5,0.5,0.5).
            // The node reference, the linked node and the manikin flag are not copied.
            GlobalScale = original.GlobalScale * scale;
            InstanceName = original.InstanceName;
            ViewRotation = original.ViewRotation; 
            var bounds = original.MeshBounds;
            bounds.center *= scale;
            bounds.extents *= scale;
            MeshBounds = bounds;
            bounds = original.RendererBounds;
            bounds.center *= scale;
            bounds.extents *= scale;
            RendererBounds = bounds;
            Assembly = original.Assembly;
            return this as MeshNodeViewModel;
        }

        /// <summary>
        /// The MeshNodeViewModel instance will be destroyed later, because we don't know if it is used by multiple references.
        /// </summary>
        public void Clear()
        {
            // Only the direct children of this transform are visited, not deeper descendants.
            // Their materials, meshes and mesh filters are destroyed, while this component itself
            // is left in place.
            foreach (Transform transform in this.transform)
            {
                var renderer = transform.GetComponent<MeshRenderer>();

                if (renderer != null)
                {
                    for (var i = 0; i < renderer.materials.Length; i++)
                    {
                        Destroy(renderer.materials[i]);
                        renderer.materials[i] = null;
                    }
                }

                var filter = transform.GetComponent<MeshFilter>();
                if (filter != null)
                {
                    if (filter.mesh != null)
                    {
                        Destroy(filter.mesh);
                    }

                    if (transform.GetComponent<MeshFilter>().sharedMesh != null)
                    {
                        Destroy(filter.sharedMesh);
                    }

                    Destroy(filter);
                }
            }
        }

        public void SetInstanceName(string instance)
        {
            InstanceName = instance;
        }

        /// <summary>
        /// With isWorldSpace false the transform is not re-parented here; only the stored _parent
        /// changes. The derived class does the local-space re-parent before it calls this method.
        /// </summary>
        public virtual void SetParent(Transform parent, bool isWorldSpace = true)
        {
            if (isWorldSpace)
            {
                transform.SetParent(parent, true); // worldposition
            }

            _parent = parent;
        }


        public void SelfGenerateBounds()
        {
            var b = new Bounds(Vector3.zero, Vector3.zero);
            var renderers = GetComponentsInChildren<Renderer>();
            var found = false;

            // Only renderers on the CADModel layer count toward the bounds. If none match, the
            // bounds stay zero-sized at the origin.
            var layer = LayerMask.NameToLayer("CADModel");
            int count = renderers.Length;
            for (int i = 0; i < count; i++)
            {
                if (renderers[i].gameObject.layer != layer)
                    continue;

                // The first matching renderer seeds the bounds. Encapsulating into the initial
                // zero bounds would otherwise pull the origin into the result.
                if (found == false)
                {
                    b = new Bounds(renderers[i].bounds.center, renderers[i].bounds.size);
                    found = true;
                    continue;
                }
                
                b.Encapsulate(renderers[i].bounds);
            }

            AdjustSelfGeneratedBounds(ref b);

            // From here on, AssemblyNode stops resolving through the assembly and Outline returns
            // a component on this object.
            _isManikin = true; // especially if using this method.
            MeshBounds = b;
            RendererBounds = b;
        }

        /// <summary>
        /// Calculates the bounds of this model
        /// </summary>
        public virtual void RecalculateBounds()
        {
            var b = new Bounds(Vector3.zero, Vector3.zero);
            var renderer = GetComponent<Renderer>();
            if (renderer)
            {
                // renderer.bounds is a world-space axis-aligned box, so the rotation is cleared
                // while it is measured to get unrotated extents. The saved local rotation is then
                // restored.
                var rotation = transform.localRotation;
                transform.rotation = Quaternion.identity;
                b = new Bounds(renderer.bounds.center, renderer.bounds.size);
                transform.localRotation = rotation;
            }
            else
            {
                var renderers = GetComponentsInChildren<Renderer>();
                {
                    var renders = new System.Collections.Generic.List<Renderer>();
                    var layer = LayerMask.NameToLayer("CADModel");
                    foreach (var rend in renderers)
                    {
                        if (rend.gameObject.layer != layer)
                            continue;

                        // Zero-sized renderers are dropped so that they do not drag their position
                        // into the merged box.
                        if (rend.bounds.size != Vector3.zero)
                        {
                            renders.Add(rend);
                        }
                    }

                    renderers = renders.ToArray();
                }

                var count = renderers.Length;
                for (var i = 0; i < count; i++)
                {
                    if (i == 0)
                    {
                        b = new Bounds(renderers[i].bounds.center, renderers[i].bounds.size);
                        continue;
                    }

                    b.Encapsulate(renderers[i].bounds);
                }
            }

            // Converts the size out of world scale using only the x component of lossyScale. For
            // example, a lossy x scale of 0.5 turns a size of (2,2,2) into (4,4,4). The centre is
            // not divided.
            b.size /= transform.lossyScale.x;

            // A zero-sized result leaves any earlier MeshBounds and RendererBounds in place.
            if (b.size.sqrMagnitude != 0f)
            {
                MeshBounds = b;
                RendererBounds = b;
            }

            BoundsRecalculated = true;
        }

        public void SetAssembly(CADAssembly assembly)
        {
            // The first assembly sticks: a later call only logs an error and keeps the existing
            // value.
            if (Assembly == null)
            {
                Assembly = assembly;
            }
            else
            {
                Debug.LogError("Did you mean to do this?");
            }
        }

        public void SetNodeRef(int[] nodeRef)
        {
            _nodeRef = nodeRef;
        }

        /// <summary>
        /// Assemblies are constructed from typically two classes: A Unity MonoBehaviour and a item to carry
        /// non-mono data.  The mesh class typically corresponds to a leaf-class in the assembly. 
        /// </summary>
        public void SetAssemblyNode(CADNode node)
        {
            _node = node;
        }

        public TS_Outlines.OutlineExt Outline
        {
            get
            {
                // Non-manikins share the outline of their assembly node, which adds it to the
                // node's transform on first use. Manikins add their own OutlineExt once and reuse
                // it.
                if (_isManikin == false)
                {
                    return this.AssemblyNode?.Outline;
                }

                if (_manikinOutlineOverride == null)
                {
                    _manikinOutlineOverride = gameObject.AddComponent<OutlineExt>();
                }

                return _manikinOutlineOverride;
            }
        }


        #endregion

        #region .ProtectedVirtual
        /// <summary>
        /// A hook called by SelfGenerateBounds before the bounds are stored. It does nothing here.
        /// </summary>
        protected virtual void AdjustSelfGeneratedBounds(ref Bounds bounds)
        {
        }
        #endregion
        protected Transform _parent;
        private int[] _nodeRef;
        private bool _isManikin;
        private CADNode _node;
        private TS_Outlines.OutlineExt _manikinOutlineOverride;
    }
}
