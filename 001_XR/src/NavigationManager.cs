using System.Collections.Generic;
using UnityEngine;
using System.Collections;
using Unity.Collections;
using UnityEngine.AI;
using Solrelia.OpenXR;
using ControllerPriority = Solrelia.OpenXR.ControllerPriority;

/// <summary>
/// Manages the dynamic construction of the navigation mesh
/// </summary>
public class NavigationManager : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so the last instance to wake wins; other scripts reach the manager only
    /// through this.
    /// </summary>
    public static NavigationManager Instance { get; private set; }
    
    [Tooltip("Tiling for the material texture")]
    [SerializeField] float tiling = 1.0f;
    
    [Header("Settings")]
    [SerializeField] float userRadius = 0.15f;
    /// <summary>
    /// Maximum walkable slope in degrees, copied into the build settings in Awake; later edits in
    /// the inspector have no effect until the next Awake.
    /// </summary>
    [SerializeField] float slopeAngle = 5.0f;
    [SerializeField] float stepHeight;
    /// <summary>
    /// Regions smaller than this area are dropped from the built navmesh.
    /// </summary>
    [SerializeField] float minArea = 0.7f;

    /// <summary>
    /// Each registered root maps to exactly the mesh filters it added, so removing a root removes
    /// only its own sources.
    /// </summary>
    private readonly Dictionary<Transform, HashSet<MeshFilter>> _navRoots = new Dictionary<Transform, HashSet<MeshFilter>>();

    /// <summary>
    /// A mesh filter belongs to at most one root; a filter already cached under another root is not
    /// claimed again by AddMeshes.
    /// </summary>
    private readonly Dictionary<MeshFilter, NavMeshBuildSource> _meshSources = new Dictionary<MeshFilter, NavMeshBuildSource>();

    private GameObject _navigationObject;

    private Mesh _navMesh;

    private NavMeshBuildSettings _navSettings;

    private NavMeshData _navData;

    private NavMeshDataInstance _navInstance;
    
    private AsyncOperation _asynOp;
    
    private Bounds _navBounds;

    /// <summary>
    /// Starts true so the first activation always builds the navmesh.
    /// </summary>
    private bool _hasChanged = true;
    
    private bool _canAutoGenerate = true;
    
    /// <summary>
    /// Whether the NavMesh can automatically generate when changes occur
    /// </summary>
    /// <param name="canAutoGenerate"></param>
    public void SetCanAutoGenerate(bool canAutoGenerate)
    {
        _canAutoGenerate = canAutoGenerate;
        
        // Re-enabling only rebuilds while teleport is active; disabling always hides the
        // navigation object.
        if (canAutoGenerate && NavigationBehaviour.Instance.IsTeleportActive)
        {
            UpdateNavigation(true);
        }
        else if (!canAutoGenerate)
        {
            UpdateNavigation(false);
        }
    }

    /// <summary>
    /// Adds a object and all appropriate child objects to have the navMesh generated around it
    /// </summary>
    /// <param name="parent"></param>
    public void AddMeshes(Transform parent)
    {
        // Re-adding a known root is ignored; use ModifyMeshes or RefreshMeshes to pick up moved
        // children.
        if (_navRoots.ContainsKey(parent))
        {
            //already exists
            return;
        }

        //get the CADModel layer to filter for
        int cadModelLayer = LayerMask.NameToLayer("CADModel");

        //track all the mesh filters that have been added so that they'll be registered on the dictionary
        HashSet<MeshFilter> addedMeshFilters = new HashSet<MeshFilter>();

        //find all the valid mesh filters on the parent
        foreach (MeshFilter childMeshFilter in parent.GetComponentsInChildren<MeshFilter>())
        {
            //only add to the list if they are in the CAD Model layer
            if (childMeshFilter.gameObject.layer == cadModelLayer)
            {
                //check the mesh actually exists
                if (childMeshFilter == null || childMeshFilter.sharedMesh == null)
                {
                    //log debugs
                    if (childMeshFilter == null)
                    {
                        Debug.LogWarningFormat("Mesh is null!");
                    }
                    else
                    {
                        Debug.LogWarningFormat("Mesh {0} has no shared mesh! (mesh={1})", childMeshFilter.name,
                            childMeshFilter.mesh);
                    }
                    
                    // Filters without a shared mesh are skipped, so a root whose meshes are all
                    // missing is never registered and a later call will try again.
                    continue;
                }
                
                //create the new source
                NavMeshBuildSource source = new NavMeshBuildSource
                {
                    shape = NavMeshBuildSourceShape.Mesh,
                    sourceObject = childMeshFilter.sharedMesh,
                    transform = childMeshFilter.transform.localToWorldMatrix
                };
            
                //if the source does not already exist, cache
                if (!_meshSources.ContainsKey(childMeshFilter))
                {
                    //track we have added a new mesh filter
                    addedMeshFilters.Add(childMeshFilter);

                    _meshSources.Add(childMeshFilter, source);
                }
            }
        }

        //only register our parent info if we actually added mesh filters
        if (addedMeshFilters.Count > 0)
        {
            _hasChanged = true;
            
            // A root is only registered if it contributed at least one new filter, so the
            // _navRoots entry never holds an empty set.
            _navRoots.Add(parent, addedMeshFilters);

            if (NavigationBehaviour.Instance.IsTeleportActive)
            {
                UpdateNavigation(true);
            }
        }
    }

    /// <summary>
    /// Removes a particular mesh and it's child objects from generating the navmesh
    /// </summary>
    /// <param name="parent"></param>
    public void RemoveMeshes(Transform parent, bool canRefresh = true)
    {
        // Unknown roots are ignored and nothing is rebuilt.
        if (_navRoots.ContainsKey(parent))
        {
            //remove linked children
            foreach (MeshFilter meshFilter in _navRoots[parent])
            {
                _meshSources.Remove(meshFilter);
            }
            
            //remove from parent dictionary
            _navRoots.Remove(parent);
            _hasChanged = true;

            // Passing canRefresh false lets a caller remove several roots and trigger a single
            // rebuild afterwards.
            if (canRefresh && NavigationBehaviour.Instance.IsTeleportActive)
            {
                UpdateNavigation(true);
            }
        }
    }

    /// <summary>
    /// Clears all the objects from generating the navmesh
    /// </summary>
    public void ClearMeshes()
    {
        _navRoots.Clear();
        _meshSources.Clear();
        _hasChanged = true;
        
        if (NavigationBehaviour.Instance.IsTeleportActive)
        {
            UpdateNavigation(true);
        }
    }

    /// <summary>
    /// Updates the positions of all the children mesh filters related to a parent transform
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="modified"></param>
    public void ModifyMeshes(Transform parent, Transform modified)
    {
        // Only children on the CADModel layer that were cached when added get their transforms
        // refreshed; new children under modified are not added.
        int cadModelLayer = LayerMask.NameToLayer("CADModel");

        if (_navRoots.ContainsKey(parent))
        {
            //update the positions of all the mesh filters
            foreach (MeshFilter childFilter in modified.GetComponentsInChildren<MeshFilter>())
            {
                if (childFilter.gameObject.layer == cadModelLayer)
                {
                    if (childFilter != null && childFilter.sharedMesh != null)
                    {
                        if (_meshSources.ContainsKey(childFilter))
                        {
                            // NavMeshBuildSource is a struct, so the copy has to be written back
                            // into the dictionary.
                            var source = _meshSources[childFilter];
                            source.transform = childFilter.transform.localToWorldMatrix;
                            _meshSources[childFilter] = source;
                        }
                    }
                }
            }

            _hasChanged = true;
            
            if (NavigationBehaviour.Instance.IsTeleportActive)
            {
                UpdateNavigation(true);
            }
        }
        else
        {
            // An unregistered parent is added instead, and that path rebuilds by itself.
            AddMeshes(parent);
        }
    }
    
    /// <summary>
    /// Updates the positions of all the children mesh filters related to a parent transform
    /// </summary>
    /// <param name="parent"></param>
    /// <param name="modified"></param>
    public void ModifyMeshes(Transform[] parents, Transform[] modified)
    {
        int cadModelLayer = LayerMask.NameToLayer("CADModel");

        bool requiresUpdate = false;

        // parents and modified are paired by index; modified must be at least as long as parents.
        for (int i = 0, l = parents.Length; i < l; i++)
        {
            if (_navRoots.ContainsKey(parents[i]))
            {
                //update the positions of all the mesh filters
                foreach (MeshFilter childFilter in modified[i].GetComponentsInChildren<MeshFilter>())
                {
                    if (childFilter.gameObject.layer == cadModelLayer)
                    {
                        if (childFilter != null && childFilter.sharedMesh != null)
                        {
                            if (_meshSources.ContainsKey(childFilter))
                            {
                                var source = _meshSources[childFilter];
                                source.transform = childFilter.transform.localToWorldMatrix;
                                _meshSources[childFilter] = source;
                            }
                        }
                    }
                }

                _hasChanged = true;

                requiresUpdate = true;
            }
            else
            {
                AddMeshes(parents[i]);
            }
        }

        // Batched so that many roots cost one rebuild; roots that fell through to AddMeshes have
        // already rebuilt on their own.
        if (requiresUpdate)
        {
            if (NavigationBehaviour.Instance.IsTeleportActive)
            {
                UpdateNavigation(true);
            }
        }
    }

    /// <summary>
    /// Refreshes all meshes in one go, updating all relative transforms
    /// </summary>
    public void RefreshMeshes()
    {
        int cadModelLayer = LayerMask.NameToLayer("CADModel");

        if (_navRoots.Count > 0)
        {
            foreach (var entry in _navRoots)
            {
                //update the positions of all the mesh filters
                foreach (MeshFilter childFilter in entry.Key.GetComponentsInChildren<MeshFilter>())
                {
                    if (childFilter.gameObject.layer == cadModelLayer)
                    {
                        if (childFilter != null && childFilter.sharedMesh != null)
                        {
                            if (_meshSources.ContainsKey(childFilter))
                            {
                                var source = _meshSources[childFilter];
                                source.transform = childFilter.transform.localToWorldMatrix;
                                _meshSources[childFilter] = source;
                            }
                        }
                    }
                }
            }

            _hasChanged = true;

            if (NavigationBehaviour.Instance.IsTeleportActive)
            {
                UpdateNavigation(true);
            }
        }
    }

    /// <summary>
    /// Updates whether the teleportation area is active
    /// </summary>
    /// <param name="isActive"></param>
    public void UpdateNavigation(bool isActive)
    {
        // Hides the navigation object whenever auto generation is off or teleport is inactive,
        // even if a rebuild is pending.
        if (_canAutoGenerate && isActive)
        {
            if (_hasChanged)
            {
                //if active, regen (if required)
                _isRefreshing = true;
            
                if (!_isUpdating)
                {
                    _isUpdating = true;
                    StartCoroutine(UpdateNavMesh());
                }
                else
                {
                    // A build is already running; showing the object here displays the cleared
                    // mesh until RenderMesh fills it.
                    _navigationObject.SetActive(true);
                }
            }
            else
            {
                _navigationObject.SetActive(true);
            }
        }
        else
        {
            _navigationObject.SetActive(false);
        }
    }

    private bool _isUpdating;
    private bool _isRefreshing;
    
    /// <summary>
    /// Co Routine to handle updating the NavData
    /// </summary>
    /// <returns></returns>
    IEnumerator UpdateNavMesh()
    {
        //remove the object whilst we update
        _navigationObject.SetActive(false);
        //clear the existing navMesh
        _navMesh.Clear();
        
        //run the loop whilst refreshing
        while (_isRefreshing)
        {
            //set to not refreshing as we are about to generate
            _isRefreshing = false;
            // Cleared before the snapshot is taken, so changes made during the async build set it
            // again and are not lost.
            _hasChanged = false;
            
            //build the sources and defer execution
            List<NavMeshBuildSource> sources = new List<NavMeshBuildSource>(_meshSources.Values);
            
            // The source list is a snapshot; later dictionary edits do not affect this build but
            // do flag another pass.
            yield return NavMeshBuilder.UpdateNavMeshDataAsync(_navData, _navSettings, sources, _navBounds);
            //if refreshing is set to true during the sources operation, the loop will run again
        }
        
        //render the result
        RenderMesh();
        
        //finish updating
        _isUpdating = false;
    }

    /// <summary>
    /// Renders the calculated navMesh
    /// </summary>
    void RenderMesh()
    {
        // Triangulates every navmesh loaded in NavMesh, not only _navData.
        var triangulatedNavMesh = NavMesh.CalculateTriangulation();
            
        // An empty result leaves the cleared mesh and the object hidden.
        if (triangulatedNavMesh.vertices.Length > 0)
        {
            // populate the mesh with the calculated vertices and triangles
            _navMesh.vertices = triangulatedNavMesh.vertices;
            _navMesh.triangles = triangulatedNavMesh.indices;

            Vector2[] uvCoords = new Vector2[triangulatedNavMesh.vertices.Length];

            // The bounds use x and z because the surface is flat on the ground plane; UVs are
            // planar from above.
            float xMax = triangulatedNavMesh.vertices[0].x;
            float xMin = triangulatedNavMesh.vertices[0].x;
            float yMax = triangulatedNavMesh.vertices[0].z;
            float yMin = triangulatedNavMesh.vertices[0].z;
            
            for (int i = 1; i < triangulatedNavMesh.vertices.Length; i++)
            {
                if (xMax < triangulatedNavMesh.vertices[i].x)
                {
                    xMax = triangulatedNavMesh.vertices[i].x;
                }
                if (xMin > triangulatedNavMesh.vertices[i].x)
                {
                    xMin = triangulatedNavMesh.vertices[i].x;
                }
                if (yMax < triangulatedNavMesh.vertices[i].z)
                {
                    yMax = triangulatedNavMesh.vertices[i].z;
                }
                if (yMin > triangulatedNavMesh.vertices[i].z)
                {
                    yMin = triangulatedNavMesh.vertices[i].z;
                }
            }

            // The extents become the span of one texture repeat; for example a 10 m wide area with
            // tiling 2 gives 5, so u runs from 0 to 2 and the texture repeats twice.
            xMax = (xMax - xMin) / tiling;
            yMax = (yMax - yMin) / tiling;
            
            for (int i = 0; i < triangulatedNavMesh.vertices.Length; i++)
            {
                // A zero span on either axis divides by zero and yields non-finite UVs.
                uvCoords[i] = new Vector2((triangulatedNavMesh.vertices[i].x - xMin) / xMax,
                    (triangulatedNavMesh.vertices[i].z - yMin) / yMax);
            }

            _navMesh.uv = uvCoords;
            // The same mesh drives the MeshCollider, so teleport raycasts hit the rendered
            // surface.
            _navMesh.RecalculateNormals();
            
            _navigationObject.SetActive(_canAutoGenerate && NavigationBehaviour.Instance.IsTeleportActive);
        }
    }
    
    /// <summary>
    /// Updates the navigation when the bounds have changed
    /// </summary>
    /// <param name="obj"></param>
    private void BoundsChangedHandler(Bounds obj)
    {
        // The event argument is ignored and the bounds are read back from NavigationBehaviour.
        _navBounds = NavigationBehaviour.Instance.MovementBounds;
        _hasChanged = true;

        if (NavigationBehaviour.Instance.IsTeleportActive)
        {
            UpdateNavigation(true);
        }
    }
    
    /// <summary>
    /// Initial set up
    /// </summary>
    private void Awake()
    {
        Instance = this;
        
        //generate and link navData
        _navData = new NavMeshData();
        // The data must be registered with NavMesh before the async updates fill it, or
        // CalculateTriangulation will not see it.
        _navInstance = NavMesh.AddNavMeshData(_navData);

        //get the settings for humanoid agents
        _navSettings = NavMesh.GetSettingsByID(0);
        
        _navSettings.agentRadius = userRadius;
        _navSettings.agentSlope = slopeAngle;
        _navSettings.agentClimb = stepHeight;
        _navSettings.minRegionArea = minArea;

        //important. At the moment, we not calculating off mesh go links.
        //this generates thin regions around navigation areas
        //by raising the region area past this size, it should remove these rogue
        //areas
        _navSettings.overrideTileSize = true;
        // Tile size in voxels; overriding it only takes effect because overrideTileSize is true.
        _navSettings.tileSize = 128;
        
        //set the bounds
        _navBounds = NavigationBehaviour.Instance.MovementBounds;
        
        //create the mesh object
        _navMesh = new Mesh();

        //initialise the object
        _navigationObject = transform.GetChild(0).gameObject;
        _navigationObject.GetComponent<MeshFilter>().sharedMesh = _navMesh;
        _navigationObject.GetComponent<MeshCollider>().sharedMesh = _navMesh;
        
        //sub to the bound changing event
        NavigationBehaviour.Instance.NavigationBoundsChanged += BoundsChangedHandler;

    }
    
    void Start()
    {
        if (NavigationBehaviour.Instance.IsTeleportActive)
        {
            UpdateNavigation(true);
        }
    }

    private void OnDestroy()
    {
        if (NavigationBehaviour.Instance != null)
        {
            NavigationBehaviour.Instance.NavigationBoundsChanged -= BoundsChangedHandler;
        }
        // Unregisters the navmesh data so it does not stay in NavMesh after this object is gone.
        _navInstance.Remove();
    }
}
