/*
 * Builds the player-side trigger volumes and the per-model quad trees used for room transitions.
 * Initialise parents the handler under the main camera and adds an inner trigger collider on it.
 * It adds an outer trigger collider on a child in the "UserSurrounds" layer; both colliders start
 * at radius zero. It then attaches a QuadTreeManager to each model root and adds
 * QuadTreeBoxContainer components to that root's mesh nodes. Sphere radii are held in fields and
 * applied either at once by UpdateSpheres or by Update on the first frame after initialisation.
 * Holders returned by each QuadTreeManager are tracked in a list and a dictionary, which the
 * Destroy callback prunes.
 */
using System.Collections.Generic;
using XR.Assembly;
using XR.QuadTree;
using UnityEngine;

namespace XR.RoomTransition
{
    public class BaseTransitionHandler : MonoBehaviour
    {
        /// <summary>
        /// The scaled model diagonal is compared with the small and large limits to pick a quad
        /// tree size and a slider outer limit; any value strictly between the two limits uses the
        /// medium pair.
        /// </summary>
        [Header("Transition Clipping Sizes")]
        [SerializeField]
        private float _smallTransitioningLimit = 50.0f;
        [SerializeField]
        private int _smallTransitioningSize = 2;
        [SerializeField]
        private float _smallOuterRadiusLimit = 20.0f;
        [SerializeField]
        private float _largeTransitioningLimit = 150.0f;
        [SerializeField]
        private int _largeTransitioningSize = 10;
        [SerializeField]
        private float _largeOuterRadiusLimit = 100.0f;
        [SerializeField]
        private int _mediumTransitioningSize = 5;
        [SerializeField]
        private float _mediumOuterRadiusLimit = 50.0f;

        private GameObject _surroundsSphere;
        /// <summary>
        /// These radii are kept here so they survive until the colliders exist; Update copies them
        /// across once initialisation is done.
        /// </summary>
        private float _innerSphereSize = 3.5f;
        private float _outerSphereSize = 5.0f;

        private GameObject _boxContainer;
        private Material _boxMaterial;

        /// <summary>
        /// Maps each quad tree holder to the manager that created it, so Destroy can find the
        /// manager component from the holder alone; entries are added at the same time as
        /// _quadTreeHolders.
        /// </summary>
        private readonly Dictionary<GameObject, QuadTreeManager> _quadTreeManagers = new Dictionary<GameObject, QuadTreeManager>();
        private readonly List<GameObject> _quadTreeHolders = new List<GameObject>();

        private SphereCollider _innerSphere;
        private SphereCollider _outerSphere;

        private bool _initialised;
        private bool _setup;
        private bool _active;
        protected bool _useLocalSetUp;

        /// <summary>
        /// Sets up the player spheres if either collider is missing and creates the hidden bounding
        /// cube once. It then gives modelRoot a quad tree unless it already has one; an existing
        /// manager is only repositioned, and only when baseScenery is true.
        /// </summary>
        public virtual void Initialise(Bounds modelBounds, Material boxMaterial, GameObject modelRoot, bool baseScenery)
        {
            if (_innerSphere == null || _outerSphere == null)
            {
                InitialisePlayerSurrounds();
            }

            _boxMaterial = boxMaterial;
            if (_boxContainer == null)
            {
                // The cube's collider is destroyed so the visual box takes no part in trigger or
                // physics checks, and the cube stays inactive until ToggleBoxContainer shows it.
                _boxContainer = GameObject.CreatePrimitive(PrimitiveType.Cube);
                _boxContainer.name = "ContainingBoundingBox";
                BoxCollider collider = _boxContainer.GetComponent<BoxCollider>();
                if (collider)
                {
                    Destroy(collider);
                }

                _boxContainer.SetActive(false);
                _boxContainer.GetComponent<MeshRenderer>().material = _boxMaterial;
                _boxContainer.transform.localPosition = Vector3.zero;
            }

            QuadTreeManager quadTreeManager = modelRoot.GetComponent<QuadTreeManager>();
            if (quadTreeManager == null)
            {
                // The bounds diagonal is scaled by the root's x lossy scale only. For min (0,0,0)
                // and max (30,40,0) at scale 1 the distance is 50, which is within the small limit
                // and gives size 2; the int result is used for all three dimensions.
                float sizes = CalculateQuadTreeSize(Vector3.Distance(modelBounds.min * modelRoot.transform.lossyScale.x, modelBounds.max * modelRoot.transform.lossyScale.x));
                quadTreeManager = modelRoot.AddComponent<QuadTreeManager>();
                quadTreeManager.QuadTreeDepth = sizes;
                quadTreeManager.QuadTreeHeight = sizes;
                quadTreeManager.QuadTreeWidth = sizes;
                // Destroy is handed over as the removal callback. The returned holder is the key
                // for both collections, so Dictionary.Add would throw if the same holder came back
                // twice.
                GameObject _quadTreeHolder = quadTreeManager.Initialise(modelBounds, Destroy, baseScenery, _useLocalSetUp);
                _quadTreeHolders.Add(_quadTreeHolder);
                _quadTreeManagers.Add(_quadTreeHolder, quadTreeManager);
                GenerateBoxes(quadTreeManager);
            }
            else if (baseScenery)
            {
                quadTreeManager.RepositionAsBaseScenery(modelBounds);
            }

            _initialised = true;
        }

        public void InitialisePlayerSurrounds()
        {
            transform.SetParent(Camera.main.gameObject.transform, false);

            //Add rigidbody and collider to camera.
            GameObject cameraGameobject = gameObject;
            // A kinematic, gravity-free Rigidbody lets the trigger report overlaps while following
            // the camera. The inner collider is created only together with a new Rigidbody, so if
            // one already exists, _innerSphere is left as it was.
            if (!cameraGameobject.GetComponent<Rigidbody>())
            {
                Rigidbody cameraRb = cameraGameobject.AddComponent<Rigidbody>();
                cameraRb.useGravity = false;
                cameraRb.isKinematic = true;
                _innerSphere = cameraGameobject.AddComponent<SphereCollider>();
                _innerSphere.radius = 0f;
                _innerSphere.isTrigger = true;
            }

            if (_surroundsSphere == null)
            {
                _surroundsSphere = new GameObject("SurroundsSphere");
                _surroundsSphere.transform.SetParent(transform);
                _surroundsSphere.transform.localPosition = Vector3.zero;
                _surroundsSphere.layer = LayerMask.NameToLayer("UserSurrounds");
                Rigidbody sphereRb = _surroundsSphere.AddComponent<Rigidbody>();
                sphereRb.useGravity = false;
                sphereRb.isKinematic = true;
                _outerSphere = _surroundsSphere.AddComponent<SphereCollider>();
                _outerSphere.radius = 0f;
                _outerSphere.isTrigger = true;
            }
        }

        /// <summary>
        /// Unlike Initialise, a new manager here gets a fixed size of 2 in each dimension, and the
        /// slider limit is not touched.
        /// </summary>
        public void AddModel(Bounds ModelBounds, GameObject modelRoot, bool baseScenery)
        {
            QuadTreeManager quadTreeManager = modelRoot.GetComponent<QuadTreeManager>();
            if (quadTreeManager == null)
            {
                quadTreeManager = modelRoot.AddComponent<QuadTreeManager>();
                quadTreeManager.QuadTreeDepth = 2;
                quadTreeManager.QuadTreeHeight = 2;
                quadTreeManager.QuadTreeWidth = 2;
                GameObject _quadTreeHolder = quadTreeManager.Initialise(ModelBounds, Destroy, baseScenery, _useLocalSetUp);
                _quadTreeHolders.Add(_quadTreeHolder);
                _quadTreeManagers.Add(_quadTreeHolder, quadTreeManager);
            }

            GenerateBoxes(quadTreeManager);
        }

        public void ActivateQuadTrees()
        {
            // Destroyed holders compare equal to null in Unity; they are gathered first and
            // removed after the loop, because changing the list inside foreach would throw.
            List<GameObject> _holdersToRemove = new List<GameObject>();
            foreach (GameObject quadTreeHolder in _quadTreeHolders)
            {
                if (quadTreeHolder == null)
                {
                    _holdersToRemove.Add(quadTreeHolder);
                    continue;
                }

                quadTreeHolder.SetActive(true);
            }

            foreach (GameObject quadTreeHolder in _holdersToRemove)
            {
                _quadTreeHolders.Remove(quadTreeHolder);
            }
        }

        public void InitialiseBoundingBox(GameObject box)
        {
            // Needs a scene object named "ModelContainer" and the cube made by Initialise. The
            // box's local position, rotation and scale are copied, so the cube lines up with box
            // when both are in the same parent space.
            _boxContainer.transform.SetParent(GameObject.Find("ModelContainer").transform);
            _boxContainer.transform.SetLocalPositionAndRotation(box.transform.localPosition, box.transform.localRotation);
            _boxContainer.transform.localScale = box.transform.localScale;
        }

        /// <summary>
        /// Updates the collider sizes of the player surround spheres to update transition behaviour with assets
        /// </summary>
        public void UpdateSpheres(float InnerSphereRadius, float OuterSphereRadius)
        {
            _innerSphereSize = InnerSphereRadius;
            _outerSphereSize = OuterSphereRadius;

            if (_innerSphere != null && _outerSphere != null)
            {
                _innerSphere.radius = _innerSphereSize;
                _outerSphere.radius = _outerSphereSize;
            }
        }

        public void DisableQuadTrees()
        {
            foreach (GameObject quadTreeHolder in _quadTreeHolders)
            {
                if (quadTreeHolder != null)
                {
                    quadTreeHolder.SetActive(false);
                }
            }
        }

        public void EnableQuadTrees()
        {
            foreach (GameObject quadTreeHolder in _quadTreeHolders)
            {
                if (quadTreeHolder != null)
                {
                    quadTreeHolder.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Collects the MeshNodeViewModel components in the manager's hierarchy. With more than six
        /// nodes, only leaf nodes get a QuadTreeBoxContainer; a leaf is a node with no direct child
        /// carrying a MeshNodeViewModel. Otherwise every Renderer under the first node found gets
        /// one.
        /// </summary>
        private void GenerateBoxes(QuadTreeManager quadTreeManager)
        {
            List<MeshNodeViewModel> nodes = new List<MeshNodeViewModel>();
            quadTreeManager.GetComponentsInChildren<MeshNodeViewModel>(nodes);

            Transform _containerTransform = quadTreeManager.transform;

            //Group models are split into two layers, check if we have more than just the groups to highlight and add additional colliders
            if (nodes.Count > 6)
            {
                // Reset after each node so that one group node does not exclude the nodes that
                // follow it.
                bool hasTransform = false;
                foreach (MeshNodeViewModel node in nodes)
                {
                    int siblingCount = node.gameObject.transform.childCount;
                    for (int siblingIndex = 0; siblingIndex < siblingCount; ++siblingIndex)
                    {
                        if (node.transform.GetChild(siblingIndex).GetComponent<MeshNodeViewModel>())
                        {
                            hasTransform = true;
                            break;
                        }
                    }

                    if (!hasTransform)
                    {
                        node.gameObject.AddComponent<QuadTreeBoxContainer>().DetermineBoxSize(node, _containerTransform);
                    }

                    hasTransform = false;
                }
            }
            else
            {
                //Add colliders to all child nodes, not just the parent node for accurate QuadTree movement
                List<Renderer> childRenderNodes = new List<Renderer>();
                nodes[0].GetComponentsInChildren<Renderer>(childRenderNodes);
                foreach (Renderer node in childRenderNodes)
                {
                    node.gameObject.AddComponent<QuadTreeBoxContainer>().DetermineBoxSize(node, _containerTransform);
                }
            }
        }

        /// <summary>
        /// Picks the quad tree size from the scaled diagonal and raises the interface slider limit
        /// to match; this needs BaseTransitionInterfaceManager.Instance to be set. For example, 100
        /// gives size 5 and limit 50, while exactly 150 already counts as large, giving 10 and 100.
        /// </summary>
        private int CalculateQuadTreeSize(float dimension)
        {
            if (dimension <= _smallTransitioningLimit)
            {
                BaseTransitionInterfaceManager.Instance.SetInnerOuterLimits(_smallOuterRadiusLimit);
                return _smallTransitioningSize;
            }

            if (dimension >= _largeTransitioningLimit)
            {
                BaseTransitionInterfaceManager.Instance.SetInnerOuterLimits(_largeOuterRadiusLimit);
                return _largeTransitioningSize;
            }

            BaseTransitionInterfaceManager.Instance.SetInnerOuterLimits(_mediumOuterRadiusLimit);
            return _mediumTransitioningSize;
        }

        /// <summary>
        /// Removes the holder from both collections and destroys its QuadTreeManager component. The
        /// holder must have been registered by Initialise or AddModel, because the dictionary
        /// indexer throws for an unknown key.
        /// </summary>
        protected virtual void Destroy(GameObject quadTreeHolder)
        {
            _quadTreeHolders.Remove(quadTreeHolder);
            Destroy(_quadTreeManagers[quadTreeHolder]);
            _quadTreeManagers.Remove(quadTreeHolder);
        }

        /// <summary>
        /// Acts only after InitialiseBoundingBox has parented the cube; each call flips visibility,
        /// starting from hidden.
        /// </summary>
        protected void ToggleBoxContainer()
        {
            if (_boxContainer != null && _boxContainer.transform.parent != null)
            {
                _active = !_active;
                _boxContainer.SetActive(_active);
            }
        }

        private void Update()
        {
            // Waits until Initialise has finished and both colliders exist, applies the stored
            // radii once, and then _setup stops it repeating.
            if (!_setup && _initialised && _innerSphere != null && _outerSphere != null)
            {
                _innerSphere.radius = _innerSphereSize;
                _outerSphere.radius = _outerSphereSize;
                _setup = true;
            }
        }
    }
}
