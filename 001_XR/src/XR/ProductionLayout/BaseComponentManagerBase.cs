/*
 * Keeps the scene's registry of placed CAD components and scenery, keyed by integer instance IDs
 * and by their container GameObjects, and turns that registry back into layout records for saving.
 * Add and AddFixedAssembly parent each container under a named station transform, derive its pose
 * from the layout strings, attach a ComponentInstance or SceneryAssembly, and record the CAD file
 * in a reference-counted loaded set and a most-recently-used list. Each add method raises
 * _nextInstanceID past the ID it registers, so AssignComponentInstance hands out numbers above
 * those. GetUpdatedLayoutAsync gathers the current state: new or moved components get fresh
 * positions, global positions are computed as the reverse of the conversion in Add, and
 * disassembled scenery parts, path analysis data and tool lines are appended.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeshLineRenderer;
using DalriRa;
using Solrelia.PathAnalysis;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.Utility;
using Debug = UnityEngine.Debug;

namespace XR.ProductionLayout
{
    // The ComponentManager handles tracking all the component instances in the current scene and holds a collection of recently used files
	public abstract class BaseComponentManagerBase : MonoBehaviour
    {
        // Constants
        protected virtual int RECENTS_MAX_COUNT => 18;
        /// <summary>
        /// Station name used whenever a layout gives no station; GetStation also falls back to it
        /// for null or empty names.
        /// </summary>
        public const string DEFAULT_STATION = "<default>";
        

        // Member variables
		private readonly Dictionary<int, ComponentInstance> _instances = new Dictionary<int, ComponentInstance>();
		/// <summary>
		/// Scenery is tracked here rather than in _instances, so lookups such as
		/// GetComponentForInstance and GetLayoutDataById return null for scenery IDs.
		/// </summary>
		private readonly Dictionary<int, SceneryAssembly> _sceneryInstances = new Dictionary<int, SceneryAssembly>();
        /// <summary>
        /// Maps every container passed to Add, plus fixed assemblies stored with storeLayout, to
        /// the layout record that is edited in place and later exported by
        /// GetUpdatedLayoutComponents.
        /// </summary>
        private readonly Dictionary<GameObject, LayoutComponent> _components = new Dictionary<GameObject, LayoutComponent>();
        /// <summary>
        /// Lazily filled by GetStation; each value is a child transform of this manager named after
        /// its key.
        /// </summary>
        private readonly Dictionary<string, Transform> _stations = new Dictionary<string, Transform>();
        /// <summary>
        /// Reference count per CAD file: each Add raises it by one and each removal lowers it, and
        /// the entry is dropped when it would reach zero, so LoadedFiles lists only files still in
        /// use.
        /// </summary>
        private readonly Dictionary<CADFile, int> _loadedFiles = new Dictionary<CADFile, int>();
        /// <summary>
        /// Most recent first, capped at RECENTS_MAX_COUNT entries; Add moves an existing file to
        /// the front or pushes a new one in, evicting the oldest.
        /// </summary>
        private readonly List<CADFile> _recentFiles = new List<CADFile>();

        /// <summary>
        /// Layout instance ID to the local position string worked out from a GlobalPosition in Add.
        /// </summary>
        private readonly Dictionary<int, string> _calculatedComponentPositions = new Dictionary<int, string>();
        /// <summary>
        /// Scenery instance ID to the component instances split out of that scenery; the two
        /// methods that edit it never leave an empty list under a key.
        /// </summary>
        private readonly Dictionary<int, List<ComponentInstance>> _disassembledSceneryInstances = new Dictionary<int, List<ComponentInstance>>();
        /// <summary>
        /// Instance ID to the layout state as first loaded; GetUpdatedLayoutComponents compares
        /// against it to decide between Moved and Unchanged.
        /// </summary>
        private readonly Dictionary<int, LayoutComponent> _initialComponentStates = new Dictionary<int, LayoutComponent>();

        /// <summary>
        /// Applied to new fixed-origin parents and to global position conversions; changing it
        /// later does not move objects already placed.
        /// </summary>
        private Vector3 _sceneryOffset = Vector3.zero;
        /// <summary>
        /// Starts true so the first check of SceneryCollectionChanged reports a change; set by
        /// every scenery add or remove and cleared only by LoadedSceneryFiles.
        /// </summary>
        private bool _loadedSceneryChangedSinceDisplay = true;

        /// <summary>
        /// Next ID AssignComponentInstance will return; the add methods push it past any larger ID
        /// they receive, so IDs from both routes do not meet.
        /// </summary>
        protected int _nextInstanceID;

        // Public accessors
        public static ComponentManager Instance { get; protected set; }
        /// <summary>
        /// Builds a new array of the distinct loaded files on each call; order follows dictionary
        /// enumeration.
        /// </summary>
        public CADFile[] LoadedFiles { get { return new List<CADFile>(_loadedFiles.Keys).ToArray(); } }
        /// <summary>
        /// Returns a copy, so callers cannot reorder or trim the recent list.
        /// </summary>
        public CADFile[] RecentFiles { get { return _recentFiles.ToArray(); } }

        /// <summary>
        /// Set to the first container passed to AddFixedAssembly and not replaced by later calls.
        /// </summary>
        public GameObject FirstScenery { get; private set; }
        /// <summary>
        /// Raised with the new ID by AddComponent only; Add and AssignComponentInstance register
        /// without firing it.
        /// </summary>
        public System.Action<int> NewComponentInstanceAdded;

        /// <summary>
        /// Raised through NotifyComponentInstanceIsTrackingStateChanged, which passes its arguments
        /// straight through.
        /// </summary>
        public System.Action<ComponentInstance, bool> ComponentInstanceIsTrackingStateChanged;

        // Utilities
        public float WorldFloorLevel { get { return transform.position.y; } }
        /// <summary>
        /// Reads only the x component of the local scale.
        /// </summary>
        public float WorldScale { get { return transform.localScale.x; } }
        public Vector3 SceneryOffset { get { return _sceneryOffset; } }
        /// <summary>
        /// Creates the default station transform on first access.
        /// </summary>
        public Transform DefaultStation { get { return GetStation(DEFAULT_STATION); } }
        /// <summary>
        /// True after any scenery add or remove until LoadedSceneryFiles is next called.
        /// </summary>
        public bool SceneryCollectionChanged { get { return _loadedSceneryChangedSinceDisplay; } }
        /// <summary>
        /// Returns the live dictionary, so callers see later updates and may change it.
        /// </summary>
        public Dictionary<int, string> CalculatedComponentPositions { get { return _calculatedComponentPositions; } }

        // Unity methods
        protected abstract void Awake();

		// Methods
		public void Clear() {
			// Resets the component, station, loaded-file, recent-file and initial-state
			// collections and restarts IDs at 0. Scenery instances, disassembled parts and
			// calculated positions keep their entries, and station GameObjects stay in the scene,
			// so a later GetStation call creates a new transform under the same name.
			_instances.Clear();
			_components.Clear();
			_stations.Clear();
			_loadedFiles.Clear();
			_recentFiles.Clear();
			_initialComponentStates.Clear();
			_nextInstanceID = 0;
		}

        /// <summary>
        /// Returns the ID that AssignComponentInstance would hand out next, not the last one used;
        /// after assigning IDs 0, 1 and 2 it returns 3.
        /// </summary>
        public int CurrentInstanceId()
        {
			return _nextInstanceID;
        }

        /// <summary>
        /// Registers an instance under a caller-chosen ID; a repeated ID is ignored without raising
        /// the event.
        /// </summary>
        public void AddComponent(int instanceId, ComponentInstance component)
        {
			if (_instances.ContainsKey(instanceId)) {
				return;
			}
			_instances.Add(instanceId, component);

			// Keeps the counter ahead of external IDs: with _nextInstanceID at 3, adding ID 7
			// makes it 8, while adding ID 2 leaves it at 3.
			if (instanceId >= _nextInstanceID) {
				_nextInstanceID = instanceId + 1;
			}

			NewComponentInstanceAdded?.Invoke(instanceId);
		}

        /// <summary>
        /// Groups a split-out part under its scenery's ID, creating the list on first use; adding
        /// the same part twice stores it twice.
        /// </summary>
        public void AddDisassembledScenery(int sceneryInstance, ComponentInstance component)
        {
			if (_disassembledSceneryInstances.ContainsKey(sceneryInstance)) {
				_disassembledSceneryInstances[sceneryInstance].Add(component);
			} else {
				_disassembledSceneryInstances.Add(sceneryInstance, new List<ComponentInstance>() { component });
			}
        }

        /// <summary>
        /// List.Remove drops the first matching entry only; the key goes once its list is empty,
        /// which keeps the non-empty rule the base-scenery methods rely on.
        /// </summary>
        public void RemoveDisassembledScenery(int sceneryInstance, ComponentInstance component)
        {
			if (_disassembledSceneryInstances.ContainsKey(sceneryInstance)) {
				_disassembledSceneryInstances[sceneryInstance].Remove(component);
				if (_disassembledSceneryInstances[sceneryInstance].Count == 0)
					_disassembledSceneryInstances.Remove(sceneryInstance);
			}
		}

        /// <summary>
        /// Post-increment hands out the current counter then advances it: with the counter at 5 it
        /// returns 5 and leaves 6. Dictionary.Add throws if that ID is already registered.
        /// </summary>
        public int AssignComponentInstance(ComponentInstance component)
        {
			int assignedId = _nextInstanceID++;
			_instances.Add(assignedId, component);
            return assignedId;
        }
		/// <summary>
		/// Looks in components first, then scenery, and searches children of the registered object;
		/// logs a warning and returns null when the ID is in neither.
		/// </summary>
		public MeshNodeViewModel GetMeshNodeForInstance(int instanceId) {
			if (_instances.ContainsKey(instanceId))
			{
				return _instances[instanceId].GetComponentInChildren<MeshNodeViewModel>();
			}
			else if (_sceneryInstances.ContainsKey(instanceId))
			{
                return _sceneryInstances[instanceId].GetComponentInChildren<MeshNodeViewModel>();
			}
			Debug.LogWarning($"Could not find a component/scenery for instance ID: {instanceId}");
			return null;
        }

        /// <summary>
        /// Covers non-scenery instances only.
        /// </summary>
        public ComponentInstance GetComponentForInstance(int instanceId)
        {
            if (_instances.ContainsKey(instanceId))
            {
                return _instances[instanceId];
            }
            return null;
        }

        public SceneryAssembly GetSceneryForInstance(int instanceId)
        {
			if (_sceneryInstances.ContainsKey(instanceId)) {
				return _sceneryInstances[instanceId];
			}
			return null;
        }

        /// <summary>
        /// Reverse lookup by linear scan, checking the object's own ComponentInstance against
        /// registered components, then its SceneryAssembly against scenery; children and parents
        /// are not searched. Returns -1 when nothing matches.
        /// </summary>
        public int GetInstanceForGameObject(GameObject gameObject)
        {
            var componentInstance = gameObject.GetComponent<ComponentInstance>();

            if (componentInstance != null)
            {
                foreach (var pair in _instances)
                {
                    if (pair.Value == componentInstance)
                    {
                        return pair.Key;
                    }
                }
            }

            var scenery = gameObject.GetComponent<SceneryAssembly>();
            if(scenery != null)
            {
                foreach(var pair in _sceneryInstances)
                {
                    if(pair.Value == scenery)
                    {
                        return pair.Key;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// Linear scan comparing layout records with ==; returns the first container mapped to the
        /// record, or null.
        /// </summary>
        public GameObject GetGameObjectForLayoutComponent(LayoutComponent layoutComponent)
        {
            foreach (var pair in _components)
            {
                if (pair.Value == layoutComponent)
                {
                    return pair.Key;
                }
            }

            return null;
        }

        #region LoadedSceneryInstances
        /// <summary>
        /// Fills the array in scenery dictionary order with each scenery's CAD file.
        /// </summary>
        public CADFile[] LoadedSceneryFiles()
        {
            var sceneryFilesArray = new CADFile[_sceneryInstances.Count];
            int i = 0;
            foreach (var instance in _sceneryInstances.Values)
            {
                sceneryFilesArray[i++] = instance.CadFile;
            }

            // Array represents the current search file state so signal that this is no longer modified
            _loadedSceneryChangedSinceDisplay = false;

            return sceneryFilesArray;
        }

        /// <summary>
        /// Matches by CAD file Guid; because it goes through LoadedSceneryFiles it also clears the
        /// scenery-changed flag.
        /// </summary>
        public bool IsSceneryAlreadyLoaded(Guid cadFileGuid)
        {
            CADFile[] loadedScenery = LoadedSceneryFiles();
            foreach ( CADFile file in loadedScenery )
            {
                if ( file.Id == cadFileGuid )
                {
                    return true;
                }
            }

            return false;
        }
        #endregion

        /// <summary>
        /// Places a loaded mesh container from its layout record: registers scenery when the type
        /// says so, parents the container under its station, sets rotation and position, attaches a
        /// ComponentInstance, updates the loaded and recent file lists and stores the record. A
        /// repeated instance ID logs an error and returns before anything is changed.
        /// </summary>
        public virtual void Add(GameObject meshContainer, CADFile cadfile, LayoutComponent componentLayout, int instanceId, bool isRepositioned)
        {
            if (_instances.ContainsKey(instanceId))
            {
                Debug.LogErrorFormat("Invalid component instance ID {0} already used {1}!", instanceId, _instances[instanceId].ModelId);
                return;
            }

            // Same counter rule as AddComponent: an ID of 9 with the counter at 4 moves it to 10.
            if (instanceId >= _nextInstanceID)
            {
                _nextInstanceID = instanceId + 1;
            }

			// The container takes the CAD file's name, which SceneryAssembly.Initialise also
			// receives below.
			meshContainer.name = cadfile.Name;

            ComponentInstance componentInstance;
            // Scenery needs no pivot shift and goes to _sceneryInstances; every other type is
            // recentred below.
            if (componentLayout.Type == ComponentType.Scenery)
            {
                var scenery = meshContainer.AddComponent<SceneryAssembly>();
                scenery.Initialise(cadfile, instanceId, meshContainer.name);
                _sceneryInstances.Add(instanceId, scenery);
                _loadedSceneryChangedSinceDisplay = true;
            }
            else
            {
                Transform modelParent;
                // Picks the first child as the model when the container has children and the file
                // has a non-empty Guid, otherwise the container itself.
                if (meshContainer.transform.childCount > 0 && cadfile.Id != Guid.Empty)
                    modelParent = meshContainer.transform.GetChild(0); // Main component mesh
                else
                    modelParent = meshContainer.transform;
                // Sync the base pivot with the game object container
                if (modelParent.GetComponent<MeshNodeViewModel>() == null && meshContainer.transform.childCount > 0 && meshContainer.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null)
                {
                    // Falls back to the first child when the chosen transform lacks a
                    // MeshNodeViewModel but that child has one.
                    modelParent = meshContainer.transform.GetChild(0); // Main component mesh
                }
                // Weird behaviour inside the prefab importer

                MeshNodeViewModel meshNodeVM = modelParent.GetComponent<MeshNodeViewModel>();
                // Moves the model by minus CentreR times its x scale: CentreR (1, 2, 0) at scale 2
                // gives a local position of (-2, -4, 0). Without a MeshNodeViewModel the model
                // sits at zero.
                modelParent.localPosition = meshNodeVM != null ? -meshNodeVM.CentreR * modelParent.localScale.x : Vector3.zero;
            }
            
            // Point clouds skip station parenting and pose setup and keep the transform they
            // arrived with.
            if (!(componentLayout is LayoutComponentPointCloud))
            {
                if (string.IsNullOrEmpty(componentLayout.Station))
                {
                    // Writes the default back into the record so the exported layout names a
                    // station.
                    componentLayout.Station = DEFAULT_STATION;
                }

                // Passing false keeps the container's local values, which are then overwritten
                // below relative to the station.
                meshContainer.transform.SetParent(GetStation(componentLayout.Station), false);

                // Tests this manager's scale, not the container's; the container's own scale is
                // set back to one whenever the manager is scaled.
                if (transform.localScale != Vector3.one)
                {
                    // If we load a scene we need to reset the scale ot its default 1
                    meshContainer.transform.localScale = Vector3.one;
                }

                if(!string.IsNullOrEmpty(componentLayout.Orientation))
                {
                    // A stored orientation string wins; otherwise the CAD file's axis rotation is
                    // used.
                    meshContainer.transform.localRotation = Quaternion.Euler(componentLayout.Orientation.ToEuler());
                }
                else
                {
                    meshContainer.transform.localRotation = cadfile.AxisRotation;
                }

                // Used only when the record has a global position but no local one. The steps
                // reverse the export in GetUpdatedLayoutComponents: scale up by the base file's
                // unit scale, rotate by the axis rotation, move into this manager's space, add the
                // scenery offset, then subtract the world point of the first child's local offset.
                if (string.IsNullOrEmpty(componentLayout.Position) && !string.IsNullOrEmpty(componentLayout.GlobalPosition))
                {
                    // Restore the saved position offset caused by the child component, as this is a reverse process to what it was designed for.
                    meshContainer.transform.localPosition = Vector3.zero;
                    // With a unit scale of 0.001, a global vector of (1000, 0, 0) becomes (1, 0,
                    // 0) on the next line, before rotation.
                    Vector3 basePos = componentLayout.GlobalPosition.ToVector3();
                    basePos *= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale; // Model might be saved in a different scale. 
                    if (ProductionLayoutManager.Instance.LayoutSource != LayoutSourceType.ExtractTopLevelUtility) // This is a hack to get cintoo components to load correctly, we'll remove if the rotation improves dates 12/08/2024 v5.0
                    {
                        basePos = cadfile.AxisRotation * basePos;
                    }
                    basePos = transform.TransformPoint(basePos);
                    basePos += SceneryOffset;
                    // The container was zeroed above, so this subtracts where the first child's
                    // pivot lands; the container needs a child here, as GetChild(0) throws
                    // otherwise.
                    basePos -= meshContainer.transform.TransformPoint(meshContainer.transform.GetChild(0).localPosition);
                    componentLayout.Position = basePos.ToFullString();
                    // A later calculation for the same InstanceID replaces the earlier one.
                    // Clear() does not clear this dictionary.
                    _calculatedComponentPositions[componentLayout.InstanceID] = componentLayout.Position;
                }


                // Either the stored position or the one just calculated is applied as the
                // container's local position.
                if (!string.IsNullOrEmpty(componentLayout.Position))
                {
                    Vector3 position = componentLayout.Position.ToVector3();
                    // In table-top mode positions are scaled by the manager's x scale and lifted
                    // to its local height: (2, 0, 4) at scale 0.1 with height 0.8 becomes (0.2,
                    // 0.8, 0.4).
                    if (LayoutBehaviour.Instance.IsTableTop)
                    {
                        position *= transform.localScale.x;
                        position += new Vector3(0,transform.localPosition.y,0);
                    }

                    meshContainer.transform.localPosition = position;

                }
                else
                {
                    // No position at all puts the container on its station's origin.
                    meshContainer.transform.localPosition = Vector3.zero;
                }
            }

			// Scenery containers also receive a ComponentInstance, alongside the SceneryAssembly
			// added above.
			componentInstance = meshContainer.AddComponent<ComponentInstance>();
			componentInstance.SetOriginalRotation(cadfile.AxisRotation);
			componentInstance.SetReferences(instanceId, cadfile.Id, cadfile);
            // Records the station, or whatever parent a point cloud already had, as the parent to
            // return to.
            componentInstance.OriginalParentTransform = meshContainer.transform.parent;

            if(isRepositioned)
            {
                // Lets the new instance apply its own transform update when the caller marks the
                // component as repositioned.
                componentInstance.UpdateTransform();
            }

            if (cadfile != null)
            {
                // Counts this placement in the reference-counted loaded set, which the remove
                // methods decrement.
                AddToLoadedFilesDict(cadfile); ;

				// A file already at the front stays put; one further back is moved to index 0.
				if (_recentFiles.Contains(cadfile)) {
					if (_recentFiles.IndexOf(cadfile) > 0) {
						_recentFiles.Remove(cadfile);
						_recentFiles.Insert(0, cadfile);
					}
				} else {
					// When full, the last entry is dropped before inserting: with the default cap
					// of 18, index 17 is removed and the new file becomes index 0.
					if (_recentFiles.Count == RECENTS_MAX_COUNT) {
						_recentFiles.RemoveAt(RECENTS_MAX_COUNT - 1);
					}
					_recentFiles.Insert(0, cadfile);
				}
			}

            // Dictionary.Add throws if this container was already registered.
            _components.Add(meshContainer, componentLayout);

            // Only a multi-user presenter reports bounds; the model is found with the same
            // child-selection rules used earlier in this method.
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
				Transform modelParent;
				if (meshContainer.transform.childCount > 0 && cadfile.Id != Guid.Empty) {
					modelParent = meshContainer.transform.GetChild(0); // Main component mesh
				} else {
					modelParent = meshContainer.transform;
				}
				// Sync the base pivot with the game object container
				if (modelParent.GetComponent<MeshNodeViewModel>() == null && meshContainer.transform.childCount > 0 && meshContainer.transform.GetChild(0).GetComponent<MeshNodeViewModel>() != null) {
					modelParent = meshContainer.transform.GetChild(0); // Main component mesh
				}
				// Weird behaviour inside the prefab importer

				MeshNodeViewModel meshNodeVM = modelParent.GetComponent<MeshNodeViewModel>();
				// Reports the renderer half-extents scaled by the model's x lossy scale for this
				// instance ID, when a listener and a model are both present.
				var actionListener = ApplicationManager.Instance.LayoutActionListener;
				if (actionListener != null && meshNodeVM)
					actionListener.MissingComponentBounds(instanceId, meshNodeVM.RendererBounds.extents * meshNodeVM.transform.lossyScale.x);
			}
		}

        /// <summary>
        /// Affects only fixed-origin parents created afterwards and later position conversions.
        /// </summary>
        public void SetSceneryOffset(Vector3 position)
        {
            _sceneryOffset = position;
        }

        /// <summary>
        /// Places base scenery that stays fixed: the container is wrapped in a new parent at the
        /// scenery offset under the default station, registered as scenery and, when storeLayout is
        /// true, given a layout record. An ID already in the scenery map makes Dictionary.Add
        /// throw.
        /// </summary>
        public virtual void AddFixedAssembly(CADFile cadfile, int instanceId, GameObject meshContainer, bool storeLayout = true, LayoutComponent sceneryLayout = null, int[] guideRefs = null, CADAssembly assembly = null)
		{
			if (instanceId >= _nextInstanceID) {
				_nextInstanceID = instanceId + 1;
			}

            if(FirstScenery == null)
			{
                FirstScenery = meshContainer;
			}

            // Create a new gameobject to be the parent for the fixed scenery component so we have space to move it around at the global level if we need
            GameObject fixedOriginObject = new GameObject(meshContainer.name + "_FixedOrigin");
			// The wrapper is placed at _sceneryOffset with no rotation, so moving the wrapper
			// shifts the whole scenery without touching the container's own local pose.
			var fixedOriginTrans = fixedOriginObject.transform;
			fixedOriginTrans.SetParent(GetStation(DEFAULT_STATION), false);
			fixedOriginTrans.SetLocalPositionAndRotation(_sceneryOffset, Quaternion.identity);
			// Passing false keeps the container's local pose, now relative to the wrapper.
			meshContainer.transform.SetParent(fixedOriginTrans, false);

			var scenery = meshContainer.AddComponent<SceneryAssembly>();
			scenery.Initialise(cadfile, instanceId, meshContainer.name);
			_sceneryInstances.Add(instanceId, scenery);
			_loadedSceneryChangedSinceDisplay = true;

            // A passed sceneryLayout is stored as is; otherwise a new scenery record is built from
            // the container's local position relative to the wrapper.
            if ( storeLayout )
            {
                if (cadfile.BaseModelCADFile != null)
                {
                    // Files derived from a base model get a slice-file record carrying both Guids.
                    LayoutComponent layoutComponentSF = sceneryLayout ?? new LayoutComponentSliceFile
                    {
                        Name = meshContainer.name,
                        Station = DEFAULT_STATION,
                        Type = ComponentType.Scenery,
                        Status = ComponentStatus.New,
                        Position = meshContainer.transform.localPosition.ToFullString(),
                        GUID = cadfile.Id,
                        BaseModelGUID = cadfile.BaseModelCADFile.Id,
                    };

                    _components.Add(meshContainer, layoutComponentSF);
                }
                else
                {
                    // Other files get a plain record with only their own Guid.
                    LayoutComponent layoutComponentPF = sceneryLayout ?? new LayoutComponent
                    {
                        Name = meshContainer.name,
                        Station = DEFAULT_STATION,
                        Type = ComponentType.Scenery,
                        Status = ComponentStatus.New,
                        Position = meshContainer.transform.localPosition.ToFullString(),
                        GUID = cadfile.Id
                    };

                    _components.Add(meshContainer, layoutComponentPF);
                }
            }
        }

        /// <summary>
        /// Removes a registered container: looks up its CAD file, detaches it, drops every child
        /// ComponentInstance with a non-negative ID or an AlternativeComponentModel from the
        /// component map, drops the scenery entry for instanceId and decrements the file's load
        /// count. The GameObject itself is not destroyed, and containers not in _components are
        /// ignored.
        /// </summary>
        [Obsolete]
        public virtual void Remove(int instanceId, GameObject instance)
        {
            if (_components.ContainsKey(instance))
            {
                // The CAD file is fetched by the record's Guid before the record is removed,
                // because that Guid is only reachable through the record.
                CADFile cadFile = BaseLibraryManager.Instance.GetCADFileFromGUID(_components[instance].GUID);
                _components.Remove(instance);
                try
                {
                    // Detaching to the scene root happens before the child search; any exception
                    // from SetParent is discarded so removal continues.
                    instance.transform.SetParent(null);
                }
                catch { }

                // Includes the container's own ComponentInstance, since GetComponentsInChildren
                // searches the object itself too.
                var removedOrphans = instance.GetComponentsInChildren<ComponentInstance>();

                if (removedOrphans.Length != 0)
                {
                    foreach (ComponentInstance orphan in removedOrphans)
                    {
                        int orphanId = orphan.InstanceId;

                        if (orphan.AlternativeComponentModel != null || orphanId > -1)
                        {
                            if (_instances.ContainsKey(orphanId))
                            {

                                _instances.Remove(orphanId);
                            }
                        }
                    }
                }

                // Scenery is removed by the passed ID rather than by the children's IDs.
                if (_sceneryInstances.ContainsKey(instanceId))
                {
                    _sceneryInstances.Remove(instanceId);
                    _loadedSceneryChangedSinceDisplay = true;
                }

                RemoveFromLoadedFilesDict(cadFile);
            }
        }

        /// <summary>
        /// Same steps as Remove, with the CAD file lookup awaited; the record is removed only after
        /// that await completes.
        /// </summary>
        public virtual async Task RemoveAsync(int instanceId, GameObject instance)
        {
            if (_components.ContainsKey(instance))
            {
                CADFile cadFile = await BaseLibraryManager.Instance.GetCADFileFromGUIDAsync(_components[instance].GUID);
                _components.Remove(instance);
                try
                {
                    instance.transform.SetParent(null);
                }
                catch { }

                var removedOrphans = instance.GetComponentsInChildren<ComponentInstance>();

                if (removedOrphans.Length != 0)
                {
                    foreach (ComponentInstance orphan in removedOrphans)
                    {
                        int orphanId = orphan.InstanceId;

                        if (orphan.AlternativeComponentModel != null || orphanId > -1)
                        {
                            if (_instances.ContainsKey(orphanId))
                            {

                                _instances.Remove(orphanId);
                            }
                        }
                    }
                }

                if (_sceneryInstances.ContainsKey(instanceId))
                {
                    _sceneryInstances.Remove(instanceId);
                    _loadedSceneryChangedSinceDisplay = true;
                }

                RemoveFromLoadedFilesDict(cadFile);
            }
        }

        /// <summary>
        /// Paged mode matches files by Id, so a second CADFile object with the same Id raises the
        /// count stored under the first key; otherwise the dictionary's own key comparison decides.
        /// Adding one file twice gives a count of 2.
        /// </summary>
        private void AddToLoadedFilesDict(CADFile file)
        {
            if (file == null)
            {
                Debug.LogError("In AddToLoadedFilesDict, cadfile was null");
                return;
            }

            if(BaseLibraryManager.Instance.IsPagedMode)
            {
				foreach (var kvp in _loadedFiles)
				{
                    if(kvp.Key.Id == file.Id)
                    {
                        // Return follows right after the update, so enumeration does not continue
                        // once the entry is changed.
                        _loadedFiles[kvp.Key]++;
                        return;
					}
				}

                _loadedFiles.Add(file, 1);
			}
            else
            {
				if (!_loadedFiles.ContainsKey(file))
				{
					_loadedFiles.Add(file, 1);
				}
				else
				{
					_loadedFiles[file]++;
				}
			}

        }
        /// <summary>
        /// Lowers the count with the same matching rules as AddToLoadedFilesDict and drops the
        /// entry when it would reach zero: 2 becomes 1, then the entry is removed. Unknown files
        /// are ignored.
        /// </summary>
        private void RemoveFromLoadedFilesDict(CADFile file)
        {
            if (file == null)
            {
                Debug.LogWarning("In RemoveFromLoadedFilesDict, cadfile was null");
                return;
            }

			if (BaseLibraryManager.Instance.IsPagedMode)
			{
				foreach (var kvp in _loadedFiles)
				{
					if (kvp.Key.Id == file.Id)
					{
						if (_loadedFiles[kvp.Key] == 1)
						{
							_loadedFiles.Remove(kvp.Key);
						}
						else
						{
							_loadedFiles[kvp.Key]--;
						}
						return;
					}
				}				
			}
            else
            {
				if (_loadedFiles.ContainsKey(file))
				{
					if (_loadedFiles[file] == 1)
					{
						_loadedFiles.Remove(file);
					}
					else
					{
						_loadedFiles[file]--;
					}
				}
			}

		}

        /// <summary>
        /// True for either kind of registered instance.
        /// </summary>
        public bool HasInstance(int instanceId)
        {
            return _instances.ContainsKey(instanceId) || _sceneryInstances.ContainsKey(instanceId);
        }

        public bool HasComponentInstance(int instanceId)
        {
            return _instances.ContainsKey(instanceId);
        }

        public bool HasSceneryInstance(int instanceId)
        {
            return _sceneryInstances.ContainsKey(instanceId);
        }

        /// <summary>
        /// Returns the record stored for the container, or null for unregistered objects.
        /// </summary>
        public LayoutComponent GetLayoutData(GameObject instance)
        {
            if (_components.ContainsKey(instance))
            {
                return _components[instance];
            }
            return null;
        }

        /// <summary>
        /// Resolves through the instance's own GameObject, so scenery IDs and components whose
        /// object is not a stored container return null.
        /// </summary>
        public LayoutComponent GetLayoutDataById(int instanceId)
        {
            if (_instances.ContainsKey(instanceId))
            {
                return GetLayoutData(_instances[instanceId].gameObject);
            }
            return null;
        }

        /// <summary>
        /// Builds the export array in place. Records with an empty Guid that are not poseable, and
        /// containers carrying an AlternativeComponentModel, are skipped; the rest are packed from
        /// index 0 and the array is trimmed at the end. With 5 records and 2 skipped, 3 are copied
        /// out. The records in _components are edited directly, so the new status and positions
        /// persist.
        /// </summary>
        public LayoutComponent[] GetUpdatedLayoutComponents()
        {
            LayoutComponent[] layoutComponents = new LayoutComponent[_components.Count];

            // Check we don't need to skip empty codes
            LayoutComponent layoutComponent;
            int index = 0;
            int amountOfEmptyProductionLayout = 0;
            foreach (var instanceToLayout in _components)
            {
                layoutComponent = instanceToLayout.Value;
                var poseableComponent = layoutComponent as LayoutComponentPoseable;

                // Don't export components that haven't decoded to a proper guid or components that have already been changed (e.g. poseable scenery taking the place of a model, noting the original model does not need to be less)
                var swapComponent = instanceToLayout.Key.GetComponent<Solrelia.SwapComponent.AlternativeComponentModel>();
                if ((layoutComponent.GUID == default(Guid) && poseableComponent == null) || swapComponent != null)
                {
                    amountOfEmptyProductionLayout++;
                    continue;
                }

                ComponentInstance component = instanceToLayout.Key.GetComponentInChildren<ComponentInstance>();
                // Round-trips record to container to ID; the result is -1 when the container has
                // no registered ComponentInstance or SceneryAssembly of its own.
                int instanceId = GetInstanceForGameObject(GetGameObjectForLayoutComponent(layoutComponent));
                layoutComponent.InstanceID = instanceId;
                // Records with a known initial state get a fresh status from comparing it with the
                // current world position, using Unity's approximate Vector3 equality, and the
                // orientation string; the rest keep the status they already had.
                if (_initialComponentStates.ContainsKey(instanceId))
                {
                    layoutComponent.UniqueOccurrenceID = _initialComponentStates[instanceId].UniqueOccurrenceID;
                    // Determine status
                    if (_initialComponentStates[instanceId].Position.ToVector3() != instanceToLayout.Key.transform.position ||
                        _initialComponentStates[instanceId].Orientation != VectorExtensions.ToMatrix(instanceToLayout.Key.transform.eulerAngles))
                    {
                        layoutComponent.Status = ComponentStatus.Moved;
                    }
                    else
                    {
                        layoutComponent.Status = ComponentStatus.Unchanged;
                    }
                }
                // Only new or moved records get their world position and Euler orientation
                // rewritten.
                if (layoutComponent.Status == ComponentStatus.New || layoutComponent.Status == ComponentStatus.Moved)
                {
                    layoutComponent.Position = instanceToLayout.Key.transform.position.ToFullString();
                    layoutComponent.Orientation = instanceToLayout.Key.transform.eulerAngles.ToMatrix();

                    if (PreferenceManager.Instance.SetLayoutGlobalPositions)
                    {
                        // Reverse of the conversion in Add: world point of the first child's
                        // offset, minus the scenery offset, into this manager's space, un-rotated
                        // by the original rotation, then divided by the base unit scale. With a
                        // unit scale of 0.001, a result of (1, 0, 0) is saved as (1000, 0, 0).
                        Vector3 basePos = instanceToLayout.Key.transform.TransformPoint(instanceToLayout.Key.transform.GetChild(0).localPosition); // Global space model positions
                        basePos -= SceneryOffset; // Remove the scenery origin offset to get the true world space position of the component
                        basePos = transform.InverseTransformPoint(basePos); // Into Scenery space where the base model would be at the origin.
                                                                            // Remove rotation from the scenery
                        if (component == null) // A layout can be made without a component instance
                        {
                            // Creates or fetches a ComponentInstance on the first child so its
                            // OriginalRotation can be used.
                            component = BaseComponentInstance.EnsureComponentInstance(instanceToLayout.Key.transform.GetChild(0).gameObject, instanceToLayout.Key.transform);
                        }
                        basePos = Quaternion.Inverse(component.OriginalRotation) * basePos;
                        basePos /= ApplicationManager.Instance.CurrentBaseCADFile.UnitScale; // Model might need to be saved in a different scale as required.
                        layoutComponent.GlobalPosition = basePos.ToFullString();
                    }
                }

                // Scenery with split-out parts gets its saveable parts listed with local pose.
                // Parts not parented directly to the scenery have their position divided by the
                // scenery's unit scale: (0.5, 0, 0) at 0.001 is stored as (500, 0, 0).
                if (layoutComponent.Type == ComponentType.Scenery && _disassembledSceneryInstances.ContainsKey(instanceId))
                {
                    //For now default saving root asset scenery to sub layouts
                    var sceneryLayout = GetSceneryForInstance(instanceId);
                    layoutComponent.DisassembledSceneryParts = new List<DisassembledSceneryStruct>();
                    for (int i = 0; i < _disassembledSceneryInstances[instanceId].Count; i++)
                    {
                        if (_disassembledSceneryInstances[instanceId][i].ShouldComponentBeSaved())
                        {
                            float compScaleRel = _disassembledSceneryInstances[instanceId][i].transform.parent != sceneryLayout.transform ? sceneryLayout.CadFile.UnitScale : 1.0f;

                            layoutComponent.DisassembledSceneryParts.Add(
                                new DisassembledSceneryStruct
                                {
                                    InstanceID = _disassembledSceneryInstances[instanceId][i].InstanceId,
                                    Name = _disassembledSceneryInstances[instanceId][i].FullPath,
                                    Position = (_disassembledSceneryInstances[instanceId][i].transform.localPosition / compScaleRel).ToFullString(),
                                    Orientation = _disassembledSceneryInstances[instanceId][i].transform.localEulerAngles.ToMatrix()
                                }
                            );
                        }
                    }
                }
                layoutComponents[index++] = layoutComponent;
            }

            // When nothing was skipped the full array is already filled and is returned as is.
            if(amountOfEmptyProductionLayout == 0)
            {
                return layoutComponents;
            }
            else
            {
                LayoutComponent[] trimmedLayoutComponents = new LayoutComponent[_components.Count - amountOfEmptyProductionLayout];
                Array.Copy(layoutComponents, 0, trimmedLayoutComponents, 0, _components.Count - amountOfEmptyProductionLayout);
                return trimmedLayoutComponents;
            }
        }

        /// <summary>
        /// Looks only at parts split from scenery instance 0, ignoring the part whose own ID is 0,
        /// and reports whether any has moved.
        /// </summary>
        public bool HasRootModelDisassemblyOccurred()
        {
            if (_disassembledSceneryInstances == null || _disassembledSceneryInstances.Count == 0)
            {
                return false;
            }

            if (_disassembledSceneryInstances.ContainsKey(0))
            {
                for (int i = 0; i < _disassembledSceneryInstances[0].Count; i++)
                {
                    if (_disassembledSceneryInstances[0][i].InstanceId != 0 && _disassembledSceneryInstances[0][i].HasComponentMoved())
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when no scenery has been disassembled at all, and an empty list when
        /// instance 0 has no parts or none to save. Position scaling follows the same rule as in
        /// GetUpdatedLayoutComponents.
        /// </summary>
        public List<DisassembledSceneryStruct> GetBaseDisassembledSceneryParts()
        {
            List<DisassembledSceneryStruct> disassembledSceneryParts = new List<DisassembledSceneryStruct>();
            if (_disassembledSceneryInstances == null || _disassembledSceneryInstances.Count == 0)
            {
                return null;
            }
            if (_disassembledSceneryInstances.ContainsKey(0))
            {
                // Reads the first part of the list, relying on the two disassembly methods never
                // leaving an empty list, and finds the scenery above it.
                SceneryAssembly sceneryLayout = _disassembledSceneryInstances[0][0].transform.GetComponentInParent<SceneryAssembly>();

                float baseScenerySizeMod = sceneryLayout.CadFile.UnitScale;
                for (int i = 0; i < _disassembledSceneryInstances[0].Count; i++)
                {
                    if (_disassembledSceneryInstances[0][i].ShouldComponentBeSaved())
                    {
                        float compScaleRel = _disassembledSceneryInstances[0][i].transform.parent == sceneryLayout.transform ? 1.0f : baseScenerySizeMod;

                        disassembledSceneryParts.Add(
                            new DisassembledSceneryStruct
                            {
                                InstanceID = _disassembledSceneryInstances[0][i].InstanceId,
                                Name = _disassembledSceneryInstances[0][i].FullPath,
                                Position = (_disassembledSceneryInstances[0][i].transform.localPosition / compScaleRel).ToFullString(),
                                Orientation = _disassembledSceneryInstances[0][i].transform.localEulerAngles.ToMatrix()
                            }
                        );
                    }
                }
            }
            return disassembledSceneryParts;
        }

        /// <summary>
        /// Returns the live list, so changes made by the caller alter what this manager tracks.
        /// </summary>
        public List<ComponentInstance> GetBaseDisassembledSceneryInstances()
        {
            if (_disassembledSceneryInstances.ContainsKey(0))
            {
                return _disassembledSceneryInstances[0];
            }
            return null;
        }

        /// <summary>
        /// Returns null unless a Cintoo manager exists with a project open.
        /// </summary>
        public LayoutCintooComponent GetUpdatedCintooComponent()
        {
            LayoutCintooComponent cintooLayoutComponent = null;
            if (CintooManager.Instance != null && CintooManager.Instance.CintooProjectOpen)
            {
                cintooLayoutComponent = new LayoutCintooComponent();
                cintooLayoutComponent.CintooProjectID = CintooManager.Instance.OpenCintooProjectID;
            }
            return cintooLayoutComponent;
        }

        /// <summary>
        /// Returns null when there is no path analysis manager.
        /// </summary>
        public async Task<List<PathAnalysisDefinition>> GetPathAnalysisDefinitionsAsync()
        {
			List<PathAnalysisDefinition> updatedCordsAndTrackers = null;
            if (PathAnalysisManager.Instance != null)
            {
				updatedCordsAndTrackers = await PathAnalysisManager.Instance.GetDefinitionsToSaveToLayoutAsync();
			}
            return updatedCordsAndTrackers;
		}

        /// <summary>
        /// Marks components linked to path analysis paths for forced saving before building the
        /// layout. The array elements are evaluated in order, so those flags are set before the
        /// getters run. The result is read by position: base scenery parts, components, Cintoo
        /// data, path definitions, tool lines; the first, third and fourth can be null.
        /// </summary>
        public async Task<object[]> GetUpdatedLayoutAsync()
		{
            // Pathing and tracking information. These can track a component that hasn't moved, so we need to save that component. There is a shortcut here and we could compare the list of components and pathanalysis component instances but for now this works (though does use a bit of extra processing).
            var componentsToForceSave = new List<ComponentInstance>();

            List<PathAnalysisDefinition> pathAnalysisDefinitions= await GetPathAnalysisDefinitionsAsync();
            if (pathAnalysisDefinitions != null)
            {
                foreach (var def in pathAnalysisDefinitions)
                {
                    foreach (var path in def.Paths)
                    {
                        if (path.TrackedObjectType == TrackedObjectType.Component && path.LinkedComponentInstance != null)
                        {
                            componentsToForceSave.Add(path.LinkedComponentInstance);
                        }
                    }
                }
            }

            foreach (ComponentInstance ci in componentsToForceSave)
            {
                // Flags are set here and not cleared by this method.
                ci.ForceComponentSave = true;
            }

            return new object[]
            {
                GetBaseDisassembledSceneryParts(),
                GetUpdatedLayoutComponents(),
                GetUpdatedCintooComponent(),
                pathAnalysisDefinitions,
                DrawMeshLineManager.Instance.SaveToolLinesToLayout(),
            };
        }

        /// <summary>
        /// Returns a new list of registered non-scenery instances; editing it does not change the
        /// registry.
        /// </summary>
        public List<ComponentInstance> GetComponentInstances()
        {
            var result = new List<ComponentInstance>();
            result.AddRange(_instances.Values);
            return result;
        }
        /// <summary>
        /// Finds other instances loaded from the same CAD file Id, leaving out the given one, those
        /// without a file and swapped components. The given instance needs a CadFile, since its Id
        /// is read for each candidate that has one.
        /// </summary>
        public List<ComponentInstance> GetMatchingComponentInstances(ComponentInstance componentInstance)
        {
            var result = new List<ComponentInstance>();
            CADFile cadFile = componentInstance.CadFile;
            foreach (var pair in _instances)
            {
                if (pair.Value == componentInstance)
                    continue; // Ignore this component
                if (pair.Value.CadFile == null || pair.Value.CadFile.Id != cadFile.Id)
                    continue; // Not loaded from a CAD file or not the same one as the one we're looking for
                if (pair.Value.GetComponent<Solrelia.SwapComponent.AlternativeComponentModel>())
                    continue; // Don't include swap components as they may have been swapped for this dialogue purpose
                result.Add(pair.Value);
            }
            return result;
        }

        /// <summary>
        /// Marks every record New so all are written with positions; records with an initial state
        /// still have their status recomputed by GetUpdatedLayoutComponents.
        /// </summary>
        public void SetSaveAsNewComponentStatus()
        {
            foreach (var layoutComponent in _components)
            {
                layoutComponent.Value.Status = ComponentStatus.New;
            }
        }

        /// <summary>
        /// The key is matched against instance IDs in GetUpdatedLayoutComponents; Dictionary.Add
        /// throws on a repeated key.
        /// </summary>
        public void AddInitialComponentState(int index, LayoutComponent component)
        {
            _initialComponentStates.Add(index, component);
        }

        /// <summary>
        /// Returns the live dictionary, not a copy.
        /// </summary>
        public Dictionary<int, LayoutComponent> GetInitialComponentStates() { return _initialComponentStates; }

        public void NotifyComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
            ComponentInstanceIsTrackingStateChanged?.Invoke(component, isTracking);
        }

        // Internal methods
        private Transform GetStation(string stationName)
        {
            // Null or empty names map to the default station, so all unnamed layouts share it.
            if (string.IsNullOrEmpty(stationName)) {
                stationName = DEFAULT_STATION;
            }
            if (!_stations.ContainsKey(stationName)) {
                // A missing station is created as a child of this manager at its origin and cached
                // for later calls.
                var newStation = new GameObject(stationName);
                newStation.transform.SetParent(transform, false);
                _stations.Add(stationName, newStation.transform);
            }
            return _stations[stationName];
        }


        private void Start()
        {
            
        }
    }
}
