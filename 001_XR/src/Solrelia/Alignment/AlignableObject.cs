/*
 * Builds a box of six selectable quad surfaces and six snapping planes around a model, sizes them
 * from the model's bounds, and toggles them for alignment and snapping. GenerateAlignmentSurfaces
 * must run first. It caches both manager singletons, creates the inactive holder under the model,
 * fills the two six-element arrays by side index, and wires each surface's selection callback to
 * AlignmentManager; the one-argument overload also registers this object with both managers.
 * Show/Hide and the selection methods switch the alignment surfaces, turning the model's
 * CADModel-layer colliders off while they show and back on when they hide.
 * Enable/DisablePlaneCollision switch the snapping planes, whose transforms feed the ray and
 * position queries, while the _currentAlignedSides flags record aligned faces by the same side
 * index and decide Rotateable.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.Assembly;
using XR.ProductionLayout;

namespace Solrelia.Alignment
{
    public class AlignableObject : MonoBehaviour
    {
        /// <summary>
        /// Parent of all twelve generated objects. Deactivating it hides every surface and plane at
        /// once, whatever their own active flags, and its parent is the model root that
        /// GetColliders searches.
        /// </summary>
        private GameObject                                  _surfaceHolder;
        private MeshNodeViewModel                           _meshNodeViewModel;
        /// <summary>
        /// CADModel-layer colliders of the model, filled lazily on first use by
        /// SetModelColliderState.
        /// </summary>
        private readonly List<MeshCollider>                 meshColliders         = new List<MeshCollider>();
        /// <summary>
        /// Alignment quads by side index: 0 at -x, 1 at +x, 2 at -y, 3 at +y, 4 at -z and 5 at +z
        /// in holder space; each ends up carrying its render quad as a child.
        /// </summary>
        private readonly GameObject[]                       _alignmentSurfaces    = new GameObject[6];
        /// <summary>
        /// Snapping planes by side index, each twice the box extent. Plane i sits on the face
        /// opposite alignment surface i (0 at +x, 1 at -x, 2 at +y, 3 at -y, 4 at +z, 5 at -z), and
        /// its forward axis points outward from that face.
        /// </summary>
        private readonly GameObject[]                       _snappingSurfaces     = new GameObject[6];
        /// <summary>
        /// Aligned flags by side index. Only the Add/Remove methods here write to it, but
        /// GetAlignedSides hands out this same array.
        /// </summary>
        private readonly bool[]                             _currentAlignedSides  = new bool[6];
        private AlignmentManager                            _alignmentManager;
        private AlignmentSnappingManager                    _alignmentSnappingManager;
        private ComponentInstance                           _componentInstance;

        /// <summary>
        /// Builds the box from MeshNodeViewModel.RendererBounds, centres the holder on CentreR and
        /// registers with both managers. The parent must carry a MeshNodeViewModel and both manager
        /// singletons must exist, or a NullReferenceException is thrown.
        /// </summary>
        public void GenerateAlignmentSurfaces(GameObject parentObject)
        {
            _alignmentManager = AlignmentManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;
            _surfaceHolder = new GameObject("AlignmentSurfaceHolder");
            _surfaceHolder.transform.parent = parentObject.transform;
            // Unit local scale makes the holder inherit the parent's scale exactly, and the
            // zThickness calculation below depends on that.
            _surfaceHolder.transform.localScale = Vector3.one;
            // Starts inactive, so nothing shows until ShowAlignmentSurfaces or
            // EnablePlaneCollision activates it.
            _surfaceHolder.SetActive(false);
            GameObject surfacePrefab = _alignmentManager.GetAlignableSurfacePrefab();
            float zThickness;
            _meshNodeViewModel = parentObject.GetComponent<MeshNodeViewModel>();
            Bounds renderBounds = _meshNodeViewModel.RendererBounds;
            _surfaceHolder.transform.localPosition = _meshNodeViewModel.CentreR;
            
            // get half distances
            float xHalfDist = renderBounds.max.x - renderBounds.center.x;
            float yHalfDist = renderBounds.max.y - renderBounds.center.y;
            // Only max minus center is used, e.g. center (0,0,0) and max (0.5,0.2,0.1) give half
            // distances 0.5, 0.2 and 0.1.
            float zHalfDist = renderBounds.max.z - renderBounds.center.z;
            // Dividing by the holder's world x-scale makes the gap 0.0005 world units, e.g. a
            // parent world scale of 0.01 gives a local gap of 0.05. Only the x component is read,
            // so non-uniform scaling gives a different world gap on each axis.
            zThickness = 0.0005f / _surfaceHolder.transform.lossyScale.x;
            // go a bit bigger for render quads to prevent z-fighting
            float xDistPlusHalf = xHalfDist + zThickness;
            float yDistPlusHalf = yHalfDist + zThickness;
            float zDistPlusHalf = zHalfDist + zThickness;

            // Full extents size the alignment quads, and the P variants add the gap at both ends,
            // e.g. half distance 0.5 with gap 0.05 gives 1.0 and 1.1.
            float longestRelX = xHalfDist * 2f;
            float longestRelY = yHalfDist * 2f;
            float longestRelZ = zHalfDist * 2f;

            float longestRelXP = xDistPlusHalf * 2f;
            float longestRelYP = yDistPlusHalf * 2f;
            float longestRelZP = zDistPlusHalf * 2f;
            
            for(int i = 0; i < 6; i++)
            {
                // The quad is instantiated under the holder, so the prefab's own local position is
                // the base that each per-side offset below is added to or subtracted from.
                _alignmentSurfaces[i] = Instantiate(surfacePrefab, _surfaceHolder.transform);
                AlignableSurface thisSurface = _alignmentSurfaces[i].GetComponent<AlignableSurface>();
                // Surface and object are locals of the loop body, so each callback closure below
                // captures its own side and not the last one.
                GameObject thisSurfaceObject = _alignmentSurfaces[i];
                Transform thisRenderer = thisSurface.GetSurfaceRenderer().transform;
                // The renderer is lifted to the holder so that its offset, rotation and scale are
                // set in holder space, independent of the surface scale applied below.
                thisRenderer.SetParent(_surfaceHolder.transform);
                switch(i)
                {
                    case 0:
                        // Left plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(xHalfDist, 0, 0);
                        // A yaw of 90 degrees turns the quad into the y-z plane, so its x and y
                        // scale take the z and y extents.
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        thisRenderer.transform.localPosition -= new Vector3(xDistPlusHalf, 0, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, 90, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelZP, longestRelYP, 1);
                        break;
                    case 1:
                        // Right Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(xHalfDist, 0, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        thisRenderer.transform.localPosition += new Vector3(xDistPlusHalf, 0, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, -90, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelZP, longestRelYP, 1);
                        break;
                    case 2:
                        // Bottom Plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, yHalfDist, 0);
                        // A pitch of -90 degrees lays the quad in the x-z plane, so it takes the x
                        // and z extents.
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        thisRenderer.transform.localPosition -= new Vector3(0, yDistPlusHalf, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(-90, 0, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelZP, 1);
                        break;
                    case 3:
                        // Top Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, yHalfDist, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        thisRenderer.transform.localPosition += new Vector3(0, yDistPlusHalf, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(90, 0, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelZP, 1);
                        break;
                    case 4:
                        // Front Plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, 0, zHalfDist);
                        // The quad's default orientation already lies in the x-y plane, so the
                        // front side needs no rotation.
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        thisRenderer.transform.localPosition -= new Vector3(0, 0, zDistPlusHalf);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelYP, 1);
                        break;
                    case 5:
                        // Back Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, 0, zHalfDist);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        thisRenderer.transform.localPosition += new Vector3(0, 0, zDistPlusHalf);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, 180, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelYP, 1);
                        break;
                }
                _alignmentSurfaces[i].SetActive(false);
                // SetParent keeps world placement by default, so the renderer stays where it was
                // set but now follows the surface's activation and any later movement.
                thisRenderer.SetParent(_alignmentSurfaces[i].transform);
                // pass a callback into the surfaces to direct them back to the manager
                thisSurface.EstablishCallback(() =>
                {
                    // Runs when AlignableSurface invokes it. It forwards this side's surface,
                    // object and current renderer together with this owner to AlignmentManager.
                    _alignmentManager.AlignableSurfaceSelected(thisSurface, thisSurfaceObject, thisSurface.GetSurfaceRenderer(), this);
                }, i);
            }
            // Registration with AlignmentManager comes after all six alignment surfaces exist and
            // before the snapping planes are built.
            _alignmentManager.AlignableObjectCreated(this);
            
            // Doubling makes each snapping plane four half-extents wide, e.g. half distance 0.5
            // gives a 2.0 plane against the 1.0 alignment quad.
            longestRelX *= 2f;
            longestRelY *= 2f;
            longestRelZ *= 2f;
            
            GameObject snapSurfacePrefab = AlignmentSnappingManager.Instance.GetSnappingPlane();
            for(int i = 0; i < 6; i++)
            {
                _snappingSurfaces[i] = Instantiate(snapSurfacePrefab, _surfaceHolder.transform);
                switch(i)
                {
                    case 0:
                        // Left Plane
                        _snappingSurfaces[i].transform.localPosition += new Vector3(xHalfDist, 0, 0);
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        break;
                    case 1:
                        // Right Plane
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(xHalfDist, 0, 0);
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        break;
                    case 2:
                        // Bottom Plane
                        _snappingSurfaces[i].transform.localPosition += new Vector3(0, yHalfDist, 0);
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        break;
                    case 3:
                        // Top Plane
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(0, yHalfDist, 0);
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        break;
                    case 4:
                        // Front Plane
                        _snappingSurfaces[i].transform.localPosition += new Vector3(0, 0, zHalfDist);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        break;
                    case 5:
                        // Back Plane
                        _snappingSurfaces[i].transform.localPosition -= new Vector3(0, 0, zHalfDist);
                        _snappingSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);
                        _snappingSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        break;
                }
                // Planes start inactive until EnablePlaneCollision turns them on.
                _snappingSurfaces[i].SetActive(false);
            }
            // Registration comes only after all six planes exist, so the ray and position queries
            // can index any side.
            _alignmentSnappingManager.AddAlignableObject(this);
        }

        /// <summary>
        /// Variant that takes the bounds explicitly and places the holder at the parent's origin
        /// instead of CentreR. It builds only the six alignment surfaces, leaves _snappingSurfaces
        /// and _meshNodeViewModel unset, and registers with neither manager, though it still caches
        /// both singletons.
        /// </summary>
        public void GenerateAlignmentSurfaces(GameObject parentObject, Bounds alignmentBounds)
        {
            _alignmentManager = AlignmentManager.Instance;
            _alignmentSnappingManager = AlignmentSnappingManager.Instance;
            // create the surface holder and set at position and rotation of the parent object
            _surfaceHolder = new GameObject("AlignmentSurfaceHolder");
            _surfaceHolder.transform.parent = parentObject.transform;
            _surfaceHolder.transform.localScale = Vector3.one;
            // Only half extents are taken from alignmentBounds, so a bounds center other than zero
            // does not shift the surfaces away from the parent origin.
            _surfaceHolder.transform.localPosition = Vector3.zero;
            _surfaceHolder.SetActive(false);
            GameObject surfacePrefab = _alignmentManager.GetAlignableSurfacePrefab();
            
            // get half distances
            float zThickness;
            float xHalfDist = alignmentBounds.max.x - alignmentBounds.center.x;
            float yHalfDist = alignmentBounds.max.y - alignmentBounds.center.y;
            float zHalfDist = alignmentBounds.max.z - alignmentBounds.center.z;
            zThickness = 0.0005f / _surfaceHolder.transform.lossyScale.x;
            // go a bit bigger for render quads to prevent z-fighting
            float xDistPlusHalf = xHalfDist + zThickness;
            float yDistPlusHalf = yHalfDist + zThickness;
            float zDistPlusHalf = zHalfDist + zThickness;

            float longestRelX = xHalfDist * 2f;
            float longestRelY = yHalfDist * 2f;
            float longestRelZ = zHalfDist * 2f;

            float longestRelXP = xDistPlusHalf * 2f;
            float longestRelYP = yDistPlusHalf * 2f;
            float longestRelZP = zDistPlusHalf * 2f;
            
            for(int i = 0; i < 6; i++)
            {
                _alignmentSurfaces[i] = Instantiate(surfacePrefab, _surfaceHolder.transform);

                AlignableSurface thisSurface = _alignmentSurfaces[i].GetComponent<AlignableSurface>();
                GameObject thisSurfaceObject = _alignmentSurfaces[i];
                Transform thisRenderer = thisSurface.GetSurfaceRenderer().transform;
                thisRenderer.SetParent(_surfaceHolder.transform);
                
                switch(i)
                {
                    case 0:
                        // Left plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(xHalfDist, 0, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 90, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        thisRenderer.transform.localPosition -= new Vector3(xDistPlusHalf, 0, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, 90, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelZP, longestRelYP, 1);
                        break;
                    case 1:
                        // Right Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(xHalfDist, 0, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, -90, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelZ, longestRelY, 1);
                        thisRenderer.transform.localPosition += new Vector3(xDistPlusHalf, 0, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, -90, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelZP, longestRelYP, 1);
                        break;
                    case 2:
                        // Bottom Plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, yHalfDist, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(-90, 0, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        thisRenderer.transform.localPosition -= new Vector3(0, yDistPlusHalf, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(-90, 0, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelZP, 1);
                        break;
                    case 3:
                        // Top Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, yHalfDist, 0);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(90, 0, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelZ, 1);
                        thisRenderer.transform.localPosition += new Vector3(0, yDistPlusHalf, 0);
                        thisRenderer.transform.localEulerAngles = new Vector3(90, 0, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelZP, 1);
                        break;
                    case 4:
                        // Front Plane
                        _alignmentSurfaces[i].transform.localPosition -= new Vector3(0, 0, zHalfDist);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        thisRenderer.transform.localPosition -= new Vector3(0, 0, zDistPlusHalf);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelYP, 1);
                        break;
                    case 5:
                        // Back Plane
                        _alignmentSurfaces[i].transform.localPosition += new Vector3(0, 0, zHalfDist);
                        _alignmentSurfaces[i].transform.localEulerAngles = new Vector3(0, 180, 0);
                        _alignmentSurfaces[i].transform.localScale = new Vector3(longestRelX, longestRelY, 1);
                        thisRenderer.transform.localPosition += new Vector3(0, 0, zDistPlusHalf);
                        thisRenderer.transform.localEulerAngles = new Vector3(0, 180, 0);
                        thisRenderer.transform.localScale = new Vector3(longestRelXP, longestRelYP, 1);
                        break;
                }
                _alignmentSurfaces[i].SetActive(false);
                thisRenderer.SetParent(_alignmentSurfaces[i].transform);
                // pass a callback into the surfaces to direct them back to the manager
                thisSurface.EstablishCallback(() =>
                {
                    _alignmentManager.AlignableSurfaceSelected(thisSurface, thisSurfaceObject, thisSurface.GetSurfaceRenderer(), this);
                }, i);
            }
        }

        /// <summary>
        /// Hides every alignment surface except the one passed, comparing by reference. The holder
        /// and the chosen surface keep their current state.
        /// </summary>
        public void AlignmentSurfaceSelected(GameObject surface)
        {
            foreach(GameObject surf in _alignmentSurfaces)
            {
                if(surf != surface)
                {
                    surf.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Reactivates all six alignment surfaces but not the holder, so they show only if the
        /// holder is already active.
        /// </summary>
        public void AlignmentSurfaceDeselected()
        {
            foreach(GameObject obj in _alignmentSurfaces)
            {
                obj.SetActive(true);
            }
        }

        public void ShowAlignmentSurfaces()
        {
            // Returns early when the holder is active and at least one surface is active, so
            // repeated calls do not toggle the colliders again.
            if(_surfaceHolder.activeInHierarchy && System.Array.Exists(_alignmentSurfaces, s => s.activeSelf)) return;
            // Model colliders stay off while the surfaces show, and HideAlignmentSurfaces turns
            // them back on.
            SetModelColliderState(false);
            _surfaceHolder.SetActive(true);
            foreach(GameObject surface in _alignmentSurfaces)
            {
                surface.SetActive(true);
            }
        }

        public void HideAlignmentSurfaces()
        {
            // Unlike Show, this runs unconditionally and re-enables the model colliders even if
            // the surfaces were never shown.
            SetModelColliderState(true);
            _surfaceHolder.SetActive(false);
            foreach(GameObject surface in _alignmentSurfaces)
            {
                surface.SetActive(false);
            }
        }

        public void SetAlignmentSurfacesLockedState(Material surfaceMaterial)
        {
            foreach(GameObject surface in _alignmentSurfaces)
            {
                // The material goes to each side's render quad, reached through AlignableSurface
                // rather than by searching children.
                surface.GetComponent<AlignableSurface>().GetSurfaceRenderer().material = surfaceMaterial;
            }
        }

        public void SetAlignableCollidersState(bool state)
        {
            SetModelColliderState(state);
        }

        public void EnablePlaneCollision()
        {
            // Activating the holder also shows any alignment surface whose own active flag is
            // still on.
            _surfaceHolder.SetActive(true);
            foreach(GameObject surface in _snappingSurfaces)
            {
                surface.SetActive(true);
            }
        }

        public void DisablePlaneCollision()
        {
            _surfaceHolder.SetActive(false);
            foreach(GameObject surface in _snappingSurfaces)
            {
                surface.SetActive(false);
                // Nothing in this class turns the plane's MeshRenderer back on, so planes enabled
                // again later stay unrendered unless other code enables it.
                surface.GetComponent<MeshRenderer>().enabled = false;
            }
        }

        /// <summary>
        /// Builds one world-space ray per snapping plane, starting at the plane's position and
        /// pointing along its outward forward axis; the array index matches the side index.
        /// </summary>
        public RayStruct[] GetRays()
        {
            RayStruct[] rays = new RayStruct[6];
            for (int i = 0; i < 6; i++)
            {
                rays[i].Position = _snappingSurfaces[i].transform.position;
                rays[i].Direction = _snappingSurfaces[i].transform.forward;
            }
            return rays;
        }

        /// <summary>
        /// sideIndex must be 0 to 5, or the array access throws IndexOutOfRangeException.
        /// </summary>
        public RayStruct GetRay(int sideIndex)
        {
            RayStruct ray = new RayStruct();
            ray.Position = _snappingSurfaces[sideIndex].transform.position;
            ray.Direction = _snappingSurfaces[sideIndex].transform.forward;
            return ray;
        }

        public Vector3 GetPositionOfSide(int sideIndex)
        {
            return _snappingSurfaces[sideIndex].transform.position;
        }

        public Vector3[] GetPositionOfSides()
        {
            Vector3[] positions = new Vector3[6];
            for(int i = 0; i < _snappingSurfaces.Length; i++)
            {
                positions[i] = _snappingSurfaces[i].transform.position;
            }
            return positions;
        }

        /// <summary>
        /// The six planes sit in opposite pairs about the holder origin, so their average is the
        /// holder's world position, e.g. offsets of ±0.5 in x, ±0.2 in y and ±0.1 in z cancel to
        /// zero.
        /// </summary>
        public Vector3 GetModelCentre()
        {
            Vector3 centre = Vector3.zero;
            foreach(GameObject surface in _snappingSurfaces)
            {
                centre += surface.transform.position;
            }
            centre /= 6f;
            return centre;
        }

        /// <summary>
        /// Returns the live array, not a copy, so a caller that writes to it changes this object's
        /// aligned state.
        /// </summary>
        public bool[] GetAlignedSides()
        {
            return _currentAlignedSides;
        }

        public void AddAlignedSide(int sideIndex)
        {
            _currentAlignedSides[sideIndex] = true;
        }

        public void RemoveAlignedSide(int sideIndex)
        {
            _currentAlignedSides[sideIndex] = false;
        }

        public void RemoveAlignedSides()
        {
            for(int i = 0; i < _currentAlignedSides.Length; i++)
            {
                _currentAlignedSides[i] = false;
            }
        }

        /// <summary>
        /// True as soon as any one side is flagged.
        /// </summary>
        public bool CurrentlyAligned()
        {
            foreach(bool side in _currentAlignedSides)
            {
                if(side) return true;
            }
            return false;
        }

        public bool Rotateable()
        {
            // Sides 0, 1, 4 and 5 are the x and z faces. Any of them aligned blocks rotation, so
            // only y-face alignment (2 or 3) or none leaves the object rotatable, e.g. side 2
            // alone gives true and side 4 gives false.
            if(_currentAlignedSides[0] || _currentAlignedSides[1] || _currentAlignedSides[4] || _currentAlignedSides[5]) return false;
            return true;
        }

        public MeshNodeViewModel GetMeshNodeViewModel()
        {
            return _meshNodeViewModel;
        }

        /// <summary>
        /// Looks up ComponentInstance on this object or its ancestors and caches it. While none is
        /// found the cache stays null, so each call searches again.
        /// </summary>
        public ComponentInstance GetComponentInstance()
        {
            if(_componentInstance == null)
            {
                _componentInstance = GetComponentInParent<ComponentInstance>();
            }

            return _componentInstance;
        }

        private void GetColliders()
        {
            // The search starts at the holder's parent, the model passed to
            // GenerateAlignmentSurfaces. Without includeInactive, colliders on inactive objects
            // are skipped.
            MeshCollider[] allMeshColliders = _surfaceHolder.transform.parent.GetComponentsInChildren<MeshCollider>();
            // NameToLayer returns -1 when the layer is not defined, and then no collider matches.
            int layer = LayerMask.NameToLayer("CADModel");
            foreach(MeshCollider collider in allMeshColliders)
            {
                if(collider.gameObject.layer == layer)
                {
                    meshColliders.Add(collider);
                }
            }
        }

        private void SetModelColliderState(bool state)
        {
            // Get all of the parent mesh colliders if not done so already
            if(meshColliders.Count == 0)
            {
                // An empty cache triggers a new search, so a model with no matching colliders is
                // searched on every call.
                GetColliders();
            }

            foreach(MeshCollider meshCollider in meshColliders)
            {
                // Skips colliders destroyed since they were cached, which Unity's overloaded null
                // check reports as null.
                if(meshCollider != null)
                {
                    meshCollider.enabled = state;
                }
            }
        }

        private void OnDestroy()
        {
            // Only GenerateAlignmentSurfaces sets the managers, so an object that never generated
            // surfaces skips unregistering. The bool test also fails for managers that are already
            // destroyed.
            if(_alignmentManager && _alignmentSnappingManager)
            {
                _alignmentManager.AlignableObjectDestroyed(this);
                _alignmentSnappingManager.RemoveAlignableObject(this);
            }
        }
    }
}
