/*
 * Adds interaction and presentation to a mesh node. Gaze and selection events are forwarded to the
 * application manager. Children can be swapped to one transparent material and back, with their
 * original materials cached. The parent's scale can be animated toward a target, and a label
 * anchor is picked from sampled vertices. Tree depth and the renderer-leaf check are computed once
 * and cached. Hidden state can be set on this node alone or on every mesh node below it.
 */
using System.Collections;
using UnityEngine;
using XR.General;
using XR.Utility;

namespace XR.Assembly
{
    /// <summary>
    /// A mesh refers to an asset used to display a CAD structure - a mesh node is a Unity Gameobject.
    /// </summary>
    public class MeshNodeViewModel : BaseMeshNodeViewModel, IGazeEnterExitHandler, ISelectionHandler
    {
        /// <summary>
        /// Targets and timing for AnimateScale. They are set by FitToOriginalScale and read while
        /// the coroutine runs.
        /// </summary>
        private Vector3 _targetScale = new Vector3(1, 1, 1);
        private Vector3 _vertexPoint = Vector3.zero;
        private int _treeLevel = -1;
        private Material[][] _materials;
        private float _value;
        private Vector3 _startScale;
        private float _scaleTime;
        /// <summary>
        /// Null means the value has not been checked yet. The first read stores whether a Renderer
        /// sits on this same object.
        /// </summary>
        private bool? _isRendererLeafNode;    
        public Vector3 LabelPoint
        {
            get
            {
                // Vector3.zero is used as the "not yet computed" marker, so a point that lands
                // exactly on the origin is recomputed on every read.
                if(_vertexPoint == Vector3.zero)
                {
                    GetLabelPoint();
                }
                return _vertexPoint;
            }
        }

        public bool IsHidden { get; private set; }

        public bool IsRendererLeafNode
        {
            get
            {
                if (_isRendererLeafNode.HasValue == false)
                {
                    _isRendererLeafNode = GetComponent<Renderer>() != null;
                }

                // cache the value - this calculation should only run once.
                return _isRendererLeafNode.Value;
            }
        }

        public int TreeLevel
        {
            get
            {
                // -1 means GetLevel has not run yet. Reading before then logs an error and returns
                // 0.
                if(_treeLevel != -1)
                {
                    return _treeLevel;
                }
                else
                {
                    Debug.LogError($"{name}: Tree level has not been set!");
                    return 0;
                }
            }
        }

        #region .Public

        //
        // IGazeEnterExitHandler implementation
        //
        public void OnGazeEnter(IGazeRay gazeRayHandler)
        {
            ApplicationManager.Instance.ModelGazeEnter(this, gazeRayHandler);
        }
        public void OnGazeExit(IGazeRay gazeRayHandler)
        {
            ApplicationManager.Instance.ModelGazeExit(gazeRayHandler);
        }

        public string GetName() => name;

        public void OnSelect(IGazeRay rayHandler = null)
        {
            // Taps are forwarded only for nodes that have child transforms.
            if (transform.childCount > 0)
            {
                ApplicationManager.Instance.ModelTap(this);
            }
        }

        public override void SetParent(Transform parent, bool isWorldSpace = true)
        {
            // The world (lossy) scale from before the move becomes the new local scale. For
            // example, a lossy scale of (2,2,2) becomes localScale (2,2,2) under the new parent.
            // The base call then only records the parent.
            if (isWorldSpace == false)
            {
                var oldScale = transform.lossyScale;
                transform.SetParent(parent, false);

                // parent set with localspace for scale to be applied correctly.
                transform.localScale = oldScale;
            }

            base.SetParent(parent, isWorldSpace);
        }

        /// <summary>
        /// Manage transparency - so that models can be painted on, allowing the structure of the model to be seen.
        /// Also called as visual feedback when the CAD model becomes hidden.
        /// </summary>
        /// <param name="isTransparent"></param>
        public void ChangeMaterials(bool isTransparent)
        {
            // Originals are captured only on the first transparent call and reused afterwards.
            // Switching back needs that capture, so turning transparency off first would index a
            // null cache. Every child needs a Collider and a MeshRenderer.
            var cached = _materials != null;
            var mat = Solrelia.GraphicsSettings.GraphicsSettingsManager.Instance.ModelMaterials.TransparentMaterial;

            if (isTransparent)
            {
                // make all sub-components slighly transparent
                if (!cached)
                {
                    _materials = new Material[transform.childCount][];
                }

                for (var i = 0; i < transform.childCount; i++)
                {
                    // Disabling the collider means rays and physics queries no longer hit the
                    // transparent child.
                    transform.GetChild(i).GetComponent<Collider>().enabled = false;
                    var renderer = transform.GetChild(i).GetComponent<MeshRenderer>();

                    if (!cached)
                    {
                        _materials[i] = new Material[renderer.materials.Length];
                        renderer.materials.CopyTo(_materials[i], 0);
                    }

                    // Single-slot renderers use the material property. Multi-slot renderers get a
                    // whole new array of the same length.
                    if (_materials[i].Length == 1)
                    {
                        renderer.material = mat;
                    }
                    else
                    {
                        var transparentMaterials = new Material[_materials[i].Length];
                        for (var m = 0; m < _materials[i].Length; m++)
                        {
                            // Every material slot of the renderer gets the transparent material.
                            transparentMaterials[m] = mat;
                        }
                        renderer.materials = transparentMaterials;
                    }
                }
            }
            else
            {
                for (var i = 0; i < transform.childCount; i++)
                {
                    transform.GetChild(i).GetComponent<Collider>().enabled = true;
                    var rend = transform.GetChild(i).GetComponent<MeshRenderer>();

                    if (_materials[i].Length == 1)
                        rend.material = _materials[i][0];
                    else
                    {
                        // Assigns the saved materials back to the renderer.
                        rend.materials = _materials[i];
                    }
                }
            }
        }
        
        public void FitToOriginalScale(float boxScale)
        {
            if (_parent != null)
            {
                _startScale = _parent.localScale;
                // Only the parent's scale is animated, toward a uniform scale equal to boxScale.
                // No coroutine starts if it already matches or if no parent is stored.
                _targetScale = Vector3.one * boxScale;

                if (_startScale != _targetScale)
                {
                    StartCoroutine(AnimateScale());
                }
            }
        }

        /// <summary>
        /// Sets the hidden state of this node, and optionally of all nodes beneath it.
        /// </summary>
        public void SetHiddenState(bool isHidden, bool recursively)
        {
            IsHidden = isHidden;
            if (recursively)
            {
                // GetComponentsInChildren includes this object too, and each result is set
                // non-recursively, so the whole subtree is covered without recursing again.
                var comps = GetComponentsInChildren<MeshNodeViewModel>();
                foreach(var comp in comps)
                {
                    comp.SetHiddenState(isHidden, false);
                }
            }
        }
        #endregion

        #region .Protected
        protected override void AdjustSelfGeneratedBounds(ref Bounds bounds)
        {
            // expected behaviour is that bounds would be fixed after culling
            // but because it is a fresh jumper object, the bounds are not auto-updated on culling
            if (XR.ProductionLayout.LayoutBehaviour.Instance.IsTableTop)
            {
                // In table-top layout the size is multiplied by ten, for example (1,2,1) becomes
                // (10,20,10). The centre is unchanged.
                bounds.size *= 10.0f;
            }
        }
        #endregion

        #region .Private

        private IEnumerator AnimateScale()
        {
            _scaleTime = Time.time;

            while (true)
            {
                yield return null;
                // Elapsed time doubled means the animation finishes after 0.5 seconds. For
                // example, at 0.25 seconds the value is 0.5, giving a halfway Slerp between the
                // start and target scales.
                _value = (Time.time - _scaleTime) * 2f;
                
                if (_value >= 1)
                {
                    _parent.localScale = _targetScale;
                    yield break;
                }
                
                if(_parent == null) // this can occur when scaling happens to models that are going to be deleted.
                    yield break;
                
                _parent.localScale = Vector3.Slerp(_startScale, _targetScale, _value);
            }
        }

        public void GetLabelPoint()
        {
            // With no CADModel-layer mesh filters, the anchor falls back to this object's
            // position.
            var meshes = gameObject.GetComponentsInChildrenOnLayer<MeshFilter>("CADModel");
            if (meshes.Length == 0)
            {
                // set to the centre of this model.
                _vertexPoint = transform.position;
                return;
            }

            var parentTransform = transform;
            var shortestSqrDistance = float.PositiveInfinity;
            var shortestPoint = Vector3.zero;

            foreach (var component in meshes)
            {
                var mesh = component.mesh;
                // The camera position is brought into each mesh's local space, so vertices can be
                // compared without transforming every one of them.
                var camPos = component.transform.InverseTransformPoint(UnityEngine.Camera.main.transform.position);
                // The stride samples about ten vertices per mesh. For example, 200 vertices give a
                // stride of 20, sampling indices 0, 20, through 180. Meshes with fewer than 15
                // vertices use a stride of 1.
                var totalPoints = Mathf.Max(1, Mathf.RoundToInt(mesh.vertexCount / 10f));
                for (var i = 0; i < mesh.vertexCount; i += totalPoints)
                {
                    var point = mesh.vertices[i];
                    var dir = camPos - point;
                    var sqrDistance = dir.sqrMagnitude;
                    if (sqrDistance < shortestSqrDistance)
                    {
                        shortestSqrDistance = sqrDistance;
                        shortestPoint = point;
                        parentTransform = component.transform;
                    }
                }
            }

            // The closest sample is stored in the local space of the mesh it came from, so that
            // mesh's transform converts it back to world space.
            _vertexPoint = parentTransform.TransformPoint(shortestPoint);
        }

        public int GetLevel(Transform top)
        {
            // The depth is counted once and cached, so later calls return the first result even
            // when a different top is passed. top must be an ancestor. For example, a grandchild
            // of top gets level 2.
            if (_treeLevel == -1)
            {
                var found = false;
                var parent = transform;
                var count = 1;
                while (!found)
                {
                    if (parent.parent == top)
                    {
                        _treeLevel = count;
                        found = true;
                        continue;
                    }

                    parent = parent.parent;
                    count++;
                }
            }

            return _treeLevel;
        }
        #endregion
    }
}
