/*
 * Runs face-to-face alignment. The user nominates one target face (the alignment surface) and any
 * number of faces on other objects (alignable surfaces). Confirming rotates and moves each chosen
 * object's parent so its face lies in the target face's plane, and records the moves as one undo
 * action. BeginAlignment wraps multi-member groups in temporary filler objects that carry their
 * own generated faces, and EndAlignment puts the members back and destroys the fillers. The
 * selection fields, the selection mode and the exclusion collections are shared across calls,
 * which are expected in the order BeginAlignment, mode toggles and selections, then
 * ConfirmAlignment or ClearAlignment, then EndAlignment.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Solrelia.Minimap;
using UnityEngine;
using UnityEngine.UI;
using XR.External;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UndoRedo;

namespace Solrelia.Alignment
{
    public class AlignmentManager : MonoBehaviour
    {
        #region Inspector
        
        //ClassReferences
        [Header("Face Alignment Mode Toggle Group")]
        [SerializeField] private ToggleGroup faceModeToggleGroup;

        private bool _alignmentActive;
        /// <summary>
        /// The setter raises AlignmentActiveStateChanged on every assignment, even when the value
        /// does not change.
        /// </summary>
        public bool AlignmentActive
        {
            get => _alignmentActive;
            set
            {
                _alignmentActive = value;
                AlignmentActiveStateChanged?.Invoke(_alignmentActive);
            }
        }

        [Header("Alignment Properties")] 
        [SerializeField] private GameObject alignableSurfacePrefab;
        [SerializeField] private Material alignmentSelectedMaterial;
        [SerializeField] private Material alignableSelectedMaterial;
        [SerializeField] private Material defaultMaterial;
        [SerializeField] private Material alignmentLockedMaterial;
        
        [Header("Exclusive Alignment Toggle")]
        [SerializeField] private Toggle _exclusiveAlignmentToggle;


        #endregion
        #region Privates
        
        //Store alignable objects so we can deactivate/activate their colliders
        private List<AlignableObject> _alignableObjects = new List<AlignableObject>();
        
        //Two dictionaries store alignment surfaces and alignable surfaces so they can be parsed through as pairs. Use struct for optimal performance and reasonable management.
        private Dictionary<AlignableSurface, AlignableSurfaceStruct> _aligningObjects = new Dictionary<AlignableSurface, AlignableSurfaceStruct>();
        private Dictionary<AlignableSurface, List<AlignableSurfaceStruct>> _newAligningObjects = new Dictionary<AlignableSurface, List<AlignableSurfaceStruct>>();

        //Initialize mode. By default set to none. This changes the behaviour when selecting new alignable surfaces.
        private AlignmentMode _alignmentMode = AlignmentMode.None;
        
        /// <summary>
        /// The single current target face. It is null when none is chosen, and
        /// _alignmentSurfaceStruct is then reset to a default struct with null members.
        /// </summary>
        private AlignableSurface _alignmentSurface;
        private AlignableSurfaceStruct _alignmentSurfaceStruct;
        private ComponentManager _compManager;

        #region Multi-manipulation support

        /// <summary>
        /// Alignables of grouped components that are represented by a collective filler object
        /// instead. They are skipped when surfaces are shown or tinted and when BeginAlignment
        /// looks for groups.
        /// </summary>
        private List<AlignableObject> objectsExcluded = new List<AlignableObject>();
        /// <summary>
        /// Filler GameObjects created in BeginAlignment and destroyed in EndAlignment.
        /// </summary>
        private List<GameObject> temporaryObjects = new List<GameObject>();
        /// <summary>
        /// Maps each collective AlignableObject to true when any member of its group has the Locked
        /// layout type.
        /// </summary>
        private Dictionary<AlignableObject, bool> temporaryObjectsDict = new Dictionary<AlignableObject, bool>();
        
        /// <summary>
        /// Original parent and local scale of each component moved under a filler, restored in
        /// EndAlignment.
        /// </summary>
        private Dictionary<ComponentInstance, PreviousParenting> previousParenting = new Dictionary<ComponentInstance, PreviousParenting>();
        
        #endregion

        #endregion

        /// <summary>
        /// Set in Awake, so the most recently woken manager wins.
        /// </summary>
        public static AlignmentManager Instance;
        
        public Action<bool> AlignmentActiveStateChanged;

        //Display the surfaces if we are Face Mode
        private void ShowAlignmentSurfaces()
        {
            foreach (AlignableObject alignable in this._alignableObjects)
            {
                // Excluded objects keep their faces hidden because their group is shown through
                // the collective filler instead.
                if (objectsExcluded.Contains(alignable)) continue;

                alignable.ShowAlignmentSurfaces();
            }

            AlignmentActive = true;
        }
        

        //Hide all alignment surfaces
        private void HideAlignmentSurfaces()
        {
            // Clearing runs first because ClearAlignment re-shows every surface and sets
            // AlignmentActive to true. The hide loop and the false assignment below must come
            // after it to take effect.
            ClearAlignment();
            foreach (AlignableObject alignable in this._alignableObjects)
            {
                alignable.HideAlignmentSurfaces();
            }

            AlignmentActive = false;
        }

        //Display the locked surfaces as set locked colour
        private void DisplayLockedAlignmentSurfaces(bool showLocked)
        {
            // Tints the faces of Locked components with the locked material when showLocked is
            // true, and with the default material otherwise. Objects without a component instance
            // or layout data get their faces hidden in either case.
            ComponentManager compmanager = BaseComponentManagerBase.Instance;

            foreach (AlignableObject alignable in this._alignableObjects)
            {
                if (objectsExcluded.Contains(alignable)) continue;
                
                if (alignable.GetComponentInstance() == null)
                {
                    alignable.HideAlignmentSurfaces();
                    continue;
                }
                LayoutComponent component = compmanager.GetLayoutData(alignable.GetComponentInstance().gameObject);
                if (component == null)
                {
                    alignable.HideAlignmentSurfaces();
                    continue;
                }
                // The object that owns the current target face is skipped so its selected material
                // is not overwritten.
                if (component.Type == ComponentType.Locked && _alignmentSurfaceStruct.alignableSurfaceAlignableObject != alignable)
                {
                    if (showLocked)
                    {
                        alignable.SetAlignmentSurfacesLockedState(alignmentLockedMaterial);
                    }
                    else
                    {
                        alignable.SetAlignmentSurfacesLockedState(defaultMaterial);
                    }
                }
            }

            // Collective filler objects are not in _alignableObjects, so their locked state comes
            // from the dictionary flag instead.
            foreach (var alignable in temporaryObjectsDict)
            {
                if (alignable.Value && _alignmentSurfaceStruct.alignableSurfaceAlignableObject != alignable.Key)
                {
                    if (showLocked)
                    {
                        alignable.Key.SetAlignmentSurfacesLockedState(alignmentLockedMaterial);
                    }
                    else
                    {
                        alignable.Key.SetAlignmentSurfacesLockedState(defaultMaterial);
                    }
                }
            }
        }
        
        //Rotates the child object so it aligns with the alignment surface.
        private void AlignModelToSurface(Transform modelToAlign, Transform surfaceToAlign, AlignableSurfaceSide alignableSurfaceSide)
        {
            // Does nothing without a target face. The object that actually turns and moves is the
            // parent of modelToAlign.
            if (_alignmentSurface != null)
            {
                Vector3 surfToAlignForward = surfaceToAlign.forward;
                Vector3 alignmentSurfaceForward = _alignmentSurface.transform.forward;
                
                var modelToAlignUpLock = modelToAlign.parent;

                if (PreferenceManager.Instance.UseLegacyAlignmentBehaviour)
                {
                    // The legacy path acts only when the two normals are neither exactly equal nor
                    // exactly opposite. It assigns the parent axis named by the face side to the
                    // target normal, negated for negative sides. For example, PosX makes the
                    // parent's right axis equal the target's forward. Assigning an axis replaces
                    // the parent's whole rotation.
                    if (surfToAlignForward.normalized != alignmentSurfaceForward.normalized &&
                        surfToAlignForward.normalized != -alignmentSurfaceForward.normalized)
                    {
                        //Handle alignment based on Alignable Surface Side
                        switch (alignableSurfaceSide)
                        {
                            case AlignableSurfaceSide.PosX:
                                modelToAlignUpLock.right = alignmentSurfaceForward;
                                break;
                            case AlignableSurfaceSide.NegX:
                                modelToAlignUpLock.right = -alignmentSurfaceForward; 
                                break;
                            case AlignableSurfaceSide.PosY:
                                modelToAlignUpLock.up = alignmentSurfaceForward;
                                break;
                            case AlignableSurfaceSide.NegY:
                                modelToAlignUpLock.up = -alignmentSurfaceForward;
                                break;
                            case AlignableSurfaceSide.PosZ:
                                modelToAlignUpLock.forward = alignmentSurfaceForward;
                                break;
                            case AlignableSurfaceSide.NegZ:
                                modelToAlignUpLock.forward = -alignmentSurfaceForward;
                                break;
                        }
                    }
                }
                else
                {
                    // The face normal is flipped when it points away from the target normal, so
                    // the rotation is at most 90 degrees. For example, normals 150 degrees apart
                    // become 30 degrees apart and the parent turns 30 degrees about their cross
                    // product, in world space. This leaves the face normal parallel to the target
                    // normal.
                    if (Vector3.Dot(surfToAlignForward, alignmentSurfaceForward) < 0) { surfToAlignForward *= -1; }
                    var normal = Vector3.Cross(surfToAlignForward, alignmentSurfaceForward);
                    var angle = Vector3.Angle(surfToAlignForward, alignmentSurfaceForward);
                    modelToAlignUpLock.Rotate(normal, angle, Space.World);
    
                }

                // Runs after the rotation because the rotation moves the face. The face position
                // is projected onto the target plane and the parent is shifted by the offset, only
                // along the normal. For example, a face 0.3 units in front of the plane moves the
                // parent 0.3 units back, and its position within the plane is kept.
                Plane alignableSurfacePlane = new Plane(_alignmentSurface.transform.forward, _alignmentSurface.transform.position);
                Vector3 alignableSurfaceClosestPoint = alignableSurfacePlane.ClosestPointOnPlane(surfaceToAlign.position);
                Vector3 difference = surfaceToAlign.position - alignableSurfaceClosestPoint;
                modelToAlignUpLock.position -= difference;
            }
        }
        #region Public methods

        public GameObject GetAlignableSurfacePrefab()
        {
            return alignableSurfacePrefab;
        }

        public void AlignableObjectCreated(AlignableObject alignableObject)
        {
           this._alignableObjects.Add(alignableObject);
        }
        
        public void AlignableObjectDestroyed(AlignableObject alignableObject)
        {
           this._alignableObjects.Remove(alignableObject);
        }

        /// <summary>
        /// Holds the face GameObject, its renderer and the AlignableObject that owns it, so
        /// selection can later be undone or applied.
        /// </summary>
        private struct AlignableSurfaceStruct
        {
            public GameObject alignableSurfaceGameObject;
            public MeshRenderer alignableSurfaceMeshRenderer;
            public AlignableObject alignableSurfaceAlignableObject;
        }

        //Called when an Alignment Surface or Alignable Surface is selected.
        public void AlignableSurfaceSelected(AlignableSurface alignableSurface, GameObject alignableSurfaceGameObject, MeshRenderer alignableSurfaceMeshRenderer, AlignableObject alignableObject)
        {
            // What a selection does depends on the mode. In None mode it is ignored.
            switch (_alignmentMode)
            {
                //Change material to alignmentSelectedMaterial 
                case AlignmentMode.AlignmentSurface:
                {
                    // A face chosen as the target is removed from the alignable set, so one face
                    // is never both target and alignable.
                    if (_aligningObjects.ContainsKey(alignableSurface))
                    {
                        _aligningObjects.Remove(alignableSurface);
                    }
                    //If there is an Alignment Surface that already exists, deselect it.
                    if (_alignmentSurface != null)
                    {
                        //Check if the currently selected Alignment Surface is the same as the one being selected (and intended to be deselected) 
                        bool deselectCurrentSurface = _alignmentSurface == alignableSurface;
                    
                        //Deselect current alignment surface
                        _alignmentSurfaceStruct.alignableSurfaceMeshRenderer.material = defaultMaterial;
                        // The previous target's owner is told it lost the selection. If the same
                        // face was selected again, this acts as a toggle and nothing new is
                        // chosen.
                        _alignmentSurfaceStruct.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();

                        _alignmentSurface = null;
                        
                        _alignmentSurfaceStruct = new AlignableSurfaceStruct();

                        //Break if we deselected the same surface.
                        if (deselectCurrentSurface) break;
                    }

                    // The new target is recorded and highlighted, and its owner is told it was
                    // selected.
                    _alignmentSurface = alignableSurface;
                
                    //Change material and enable object waypoint
                    alignableSurfaceMeshRenderer.material = alignmentSelectedMaterial;
                    _alignmentSurfaceStruct = new AlignableSurfaceStruct()
                    {
                        alignableSurfaceGameObject = alignableSurfaceGameObject,
                        alignableSurfaceMeshRenderer = alignableSurfaceMeshRenderer,
                        alignableSurfaceAlignableObject = alignableObject
                    };
                    alignableObject.AlignmentSurfaceSelected(alignableSurfaceGameObject);
                    
                    break;
                }
                // Faces of Locked components cannot be chosen. Collective objects use the
                // dictionary flag, and others use the layout data of the ComponentInstance above
                // the face.
                case AlignmentMode.AlignableSurface:
                {
                    //Check if object has been flagged as temporary. If it is, don't add any alignable Surfaces.
                    if (temporaryObjectsDict.ContainsKey(alignableObject))
                    {
                        //If it has true in this dictionary, its being grouped by compmanager and is locked.
                        if (temporaryObjectsDict[alignableObject]) break;
                    }
                    else
                    {
                        if (BaseComponentManagerBase.Instance.GetLayoutData(
                            alignableSurfaceGameObject.GetComponentInParent<ComponentInstance>().gameObject).Type ==
                            ComponentType.Locked) break;
                    }
                    
                    //Do not add more than just one alignable surface per alignable surface.
                    if (_aligningObjects.ContainsKey(alignableSurface))
                    {
                        // Selecting a face that is already chosen removes it, which makes
                        // selection a toggle.
                        _aligningObjects.Remove(alignableSurface);
                        alignableObject.AlignmentSurfaceDeselected();
                        alignableSurfaceMeshRenderer.material = defaultMaterial;
                        break;
                    }
                    //This is done in cases such as the clear button and so to free up the member variable space
                    if (_alignmentSurface == alignableSurface)
                    {
                        // A face that was the target becomes an alignable instead, so the target
                        // slot is emptied.
                        _alignmentSurface = null;
                        _alignmentSurfaceStruct = new AlignableSurfaceStruct();
                    }

                    //Change material
                    alignableSurfaceMeshRenderer.material = alignableSelectedMaterial;

                    AlignableSurfaceStruct surfaceStruct = new AlignableSurfaceStruct
                    {
                        alignableSurfaceGameObject = alignableSurfaceGameObject,
                        alignableSurfaceMeshRenderer = alignableSurfaceMeshRenderer,
                        alignableSurfaceAlignableObject = alignableObject
                    };
                    
                    //Add to aligning objects
                    _aligningObjects.Add(alignableSurface, surfaceStruct);
                
                    //Enables the waypoint indicator for this particular object.
                    alignableObject.AlignmentSurfaceSelected(alignableSurfaceGameObject);
                    break;
                }
            }   
        }

        /// <summary>
        /// In target mode locked faces are shown normally, because a locked object may still serve
        /// as the target.
        /// </summary>
        public void ToggleNominateAlignmentSurface()
        {
            _alignmentMode = AlignmentMode.AlignmentSurface;
            DisplayLockedAlignmentSurfaces(false);
        }

        /// <summary>
        /// In alignable mode locked faces get the locked tint, because they cannot be chosen to
        /// move.
        /// </summary>
        public void ToggleNominateAlignableSurface()
        {
            _alignmentMode = AlignmentMode.AlignableSurface;
            DisplayLockedAlignmentSurfaces(true);
        }

        public void ToggleOffAlignmentSurfacesMode()
        {
            _alignmentMode = AlignmentMode.None;
        }
        
        //Rotates objects ready for snapping and then continues to snap
        public IEnumerator ConfirmAlignment(Action onCompleteAction = null)
        {
            // Needs a target and at least one chosen face. Otherwise only the callback runs.
            if (_alignmentSurface != null && _aligningObjects.Count > 0)
            {
                // Counts undo entries. A single component adds 1, and a collective object adds
                // every ComponentInstance under its filler parent. For example, one single
                // component plus a three-member group gives 4 entries.
                int undoObjCount = 0;
                foreach (var surface in _aligningObjects)
                {
                    
                    if (surface.Value.alignableSurfaceAlignableObject.GetComponentInstance() != null)
                    {
                        undoObjCount++;
                        continue; //we don't need the below for single comp
                    }
                    
                    List<ComponentInstance> ciList =
                        new List<ComponentInstance>(surface.Value.alignableSurfaceAlignableObject.transform.parent
                            .GetComponentsInChildren<ComponentInstance>());

                    undoObjCount += ciList.Count;
                }
                

                UndoRedoModelStruct[] undoRedoModelStructs = new UndoRedoModelStruct[undoObjCount];

                // Filled in the same dictionary order as the count above, so position i here
                // matches undo entry i.
                List<ComponentInstance> componentInstances = new List<ComponentInstance>();
                int index = 0;

                foreach (var surface in _aligningObjects)
                {
                    ComponentInstance ci = surface.Value.alignableSurfaceAlignableObject.GetComponentInstance();

                    if (ci != null)
                    {
                        componentInstances.Add(ci);
                        continue;
                    }
                    
                    componentInstances.AddRange(surface.Value.alignableSurfaceAlignableObject.transform.parent
                        .GetComponentsInChildren<ComponentInstance>());
                }

                // Colliders of every chosen object are switched on, and two frame ends pass before
                // any pose is read. They are switched off again after the undo action is stored.
                foreach (var surface in _aligningObjects)
                {
                    surface.Value.alignableSurfaceAlignableObject.SetAlignableCollidersState(true);
                }

                yield return new WaitForEndOfFrame();

                yield return new WaitForEndOfFrame();

                // Poses are recorded in the component manager's local space. A component with a
                // different parent, such as a filler, is briefly reparented there. SetParent keeps
                // the world pose by default, so only the recorded local values change, and the
                // original parent is then restored.
                Transform parent = BaseComponentManagerBase.Instance.transform;

                foreach (var componentInstance in componentInstances)
                {
                    int instanceID = componentInstance.InstanceId;
                    //Incase its connected its original Component Model id will be referenced instead
                    if (componentInstance.AlternativeComponentModel != null)
                    {
                        // A component with an alternative model is recorded under the instance ID
                        // of its original model's component.
                        instanceID = componentInstance.AlternativeComponentModel.OriginalComponentModel.ComponentInstance.InstanceId;
                    }

                    UndoRedoModelStruct undoRedoModelStruct = new UndoRedoModelStruct();
                    undoRedoModelStruct._instanceID = instanceID;

                    Transform ciParent = componentInstance.transform.parent;
                    Transform ciTransform = componentInstance.transform;
                    
                    bool tempParented = false;

                    if (ciParent != parent)
                    {
                        ciTransform.SetParent(parent);
                        tempParented = true;
                    }

                    // Each entry holds a single pose, stored in one-element arrays.
                    undoRedoModelStruct._undoPositions = new Vector3[1];
                    undoRedoModelStruct._undoRotations = new Quaternion[1];
                    undoRedoModelStruct._redoPositions = new Vector3[1];
                    undoRedoModelStruct._redoRotations = new Quaternion[1];
                    undoRedoModelStruct._undoPositions[0] = ciTransform.localPosition;
                    undoRedoModelStruct._undoRotations[0] = ciTransform.localRotation;

                    if (tempParented)
                    {
                        ciTransform.SetParent(ciParent);
                    }

                    undoRedoModelStructs[index] = undoRedoModelStruct;
                    
                    index++;

                }

                // Every chosen face is aligned using the side it was created with.
                foreach (var surface in _aligningObjects)
                {
                    AlignModelToSurface(surface.Value.alignableSurfaceAlignableObject.transform, surface.Value.alignableSurfaceGameObject.transform, surface.Key.GetAlignableSurfaceSide());
                }



                // Each moved component is marked Moved and has its transform data updated.
                foreach (var instance in componentInstances)
                {
                    _compManager.GetLayoutData(instance.gameObject).Status = ComponentStatus.Moved;
                    instance.UpdateTransform();
                }

                // The index restarts so each redo pose lands in the same entry as its undo pose
                // from the loop above.
                index = 0;
                foreach (var instance in componentInstances)
                {
                    Transform iParent = instance.transform.parent;
                    Transform iTransform = instance.transform;
                    
                    bool tempParented = false;
                    if (iParent != parent)
                    {
                        iTransform.SetParent(parent);
                        tempParented = true;
                    }
                    undoRedoModelStructs[index]._redoPositions[0] = iTransform.localPosition;
                    undoRedoModelStructs[index]._redoRotations[0] = iTransform.localRotation;

                    if (tempParented)
                    {
                        iTransform.SetParent(iParent);
                    }
                    
                    index++;
                    
                }
                
                
                // One compound action holds every component's undo and redo pose. It is sent over
                // the network when a listener exists.
                AlignmentAction alignmentAction = new AlignmentAction(undoRedoModelStructs, false);
                
                if (ApplicationManager.Instance.UndoActionListener != null)
                {
                    alignmentAction.NetworkUndoAction(ApplicationManager.Instance.UndoActionListener);
                }
                
                UndoManager.Instance.Add(alignmentAction);

                // After one more frame, colliders go off again, the selection is cleared (which
                // re-shows all surfaces) and the minimap is redrawn.
                yield return new WaitForEndOfFrame();
                
                foreach (var surface in _aligningObjects)
                {
                    surface.Value.alignableSurfaceAlignableObject.SetAlignableCollidersState(false);
                }

                ClearAlignment();

                MinimapManager.Instance.UpdateMapRender();
            }

            // Runs whether or not any alignment took place.
            onCompleteAction?.Invoke();
        }
        
        /// <summary>
        /// Restores default materials and notifies the owners of the target and of every chosen
        /// face. It then empties the set, re-shows all surfaces and resets the locked tint to
        /// default.
        /// </summary>
        public void ClearAlignment()
        {
            if (_alignmentSurface != null)
            {
                _alignmentSurface = null;
                _alignmentSurfaceStruct.alignableSurfaceMeshRenderer.material = defaultMaterial;
                _alignmentSurfaceStruct.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();
                _alignmentSurfaceStruct = new AlignableSurfaceStruct();
            }
            
            foreach (var surface in _aligningObjects)
            {
                surface.Value.alignableSurfaceMeshRenderer.material = defaultMaterial;
                surface.Value.alignableSurfaceAlignableObject.AlignmentSurfaceDeselected();
            }
            _aligningObjects.Clear();

            ShowAlignmentSurfaces();
            DisplayLockedAlignmentSurfaces(false);
        }

        /// <summary>
        /// Undo recording is switched off until EndAlignment.
        /// </summary>
        public void BeginAlignment()
        {
            //temporarily turn off undo system, we will generate a compound undo at the end.
            UndoManager.Instance.SetState(false);
            
            if(_compManager == null)
                _compManager = BaseComponentManagerBase.Instance;

            for (int i = 0; i < this._alignableObjects.Count; i++)
            {
                // When one group member builds a filler, all members are excluded. Later members
                // are skipped here, so each group gets one filler.
                if (objectsExcluded.Contains(this._alignableObjects[i])) continue;
                var comp = this._alignableObjects[i].GetComponentInParent<GroupedComponent>();
                if (comp)
                {
                    var groupList = GroupingManager.Instance.GetGroupedCollection(comp.GroupedIndex);
                    // Only groups with more than one member get a collective object. Single
                    // components keep their own faces.
                    if (groupList.Count > 1)
                    {
                        //Expensive workaround because bounding box bounds set before objects have maybe rendered.
                        var cbounds = GroupingManager.Instance.CalculateCollectiveBounds(comp.GroupedIndex);

                        //Create filler object and put alignment objects onto it.
                        GameObject filler = new GameObject("CollectiveAlignableObject");
                        // The filler sits at the group's bounds centre. The child keeps a zero
                        // local offset under it, so the generated faces surround the whole group.
                        filler.transform.position = cbounds.center;
                        
                        GameObject child = new GameObject("AlignableGO");
                        child.transform.SetParent(filler.transform, false);
                        AlignableObject aobj = child.AddComponent<AlignableObject>();
                        aobj.GenerateAlignmentSurfaces(child, cbounds);

                        temporaryObjects.Add(filler);
                        
                        child.GetComponent<AlignableObject>().ShowAlignmentSurfaces();

                        // Moved under the component manager with its world pose kept.
                        if (filler.transform.parent != BaseComponentManagerBase.Instance.transform)
                        {
                            filler.transform.SetParent(BaseComponentManagerBase.Instance.transform, true);
                        }

                        bool isAnyLocked = false;
                        for (int j = 0; j < groupList.Count; j++)
                        {
                            // Each member's own alignable is excluded, and its component is moved
                            // under the filler with its world pose kept. Its parent and scale are
                            // saved so EndAlignment can undo the move.
                            var alignable = groupList[j].GetComponentInChildren<AlignableObject>();
                            var ci = alignable.GetComponentInstance();
                            var comptype = _compManager.GetLayoutData(ci.gameObject).Type;
                            if (comptype == ComponentType.Locked)
                            {
                                isAnyLocked = true;
                            }

                            objectsExcluded.Add(alignable);

                            previousParenting.Add(ci, new PreviousParenting()
                            {
                                PreviousParent = ci.Transform.parent, 
                                PreviousScale = ci.transform.localScale
                            });
                            ci.Transform.SetParent(filler.transform);
                        }
                        
                        // The collective object is flagged locked if any member is Locked, which
                        // blocks choosing its faces in alignable mode.
                        temporaryObjectsDict.Add(child.GetComponent<AlignableObject>(), isAnyLocked);
                    }
                }
            }
            ShowAlignmentSurfaces();
        }

        public void EndAlignment()
        {
            // Hiding also clears any selection.
            HideAlignmentSurfaces();

            foreach (var prevParContainer in previousParenting)
            {
                // Parents are restored before the fillers are destroyed, because destroying a
                // filler would also destroy components still under it. Local scale is restored
                // too, since reparenting with the world pose kept can change it.
                prevParContainer.Key.transform.SetParent(prevParContainer.Value.PreviousParent);
                prevParContainer.Key.transform.localScale = prevParContainer.Value.PreviousScale;
            }
            
            previousParenting.Clear();
            objectsExcluded.Clear();

            foreach (var go in temporaryObjects)
            {
                Destroy(go);
            }
            temporaryObjects.Clear();
            temporaryObjectsDict.Clear();
            
            // The exclusive toggle is reset and undo recording resumes, now that the compound
            // action is complete.
            _exclusiveAlignmentToggle.isOn = false;
            
            //activate undo manager again after the compound is complete.
            UndoManager.Instance.SetState(true);
        }

        #endregion
        #region Application Lifecycle
        
        private void Awake()
        {
            Instance = this;
            _compManager = BaseComponentManagerBase.Instance;
        }

        #endregion

        /// <summary>
        /// None is the default and makes selections do nothing.
        /// </summary>
        private enum AlignmentMode
        {
            AlignmentSurface,
            AlignableSurface,
            None
        }

        private struct PreviousParenting
        {
            public Transform PreviousParent;
            public Vector3 PreviousScale;
        }
    }
}
