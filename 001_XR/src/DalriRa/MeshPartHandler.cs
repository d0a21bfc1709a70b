using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Handler for assinging Scene MeshPart values to either visualise or interact.
    /// </summary>
    public class MeshPartHandler : MonoBehaviour
    {
        /// <summary>
        /// Holds the Unity mesh, collider and material for one mesh part, created on the first
        /// SetMeshPartType call.
        /// </summary>
        [SerializeField] private MeshFilter _meshFilter;
        [SerializeField] private MeshRenderer _meshRenderer;
        [SerializeField] private MeshCollider _meshCollider;
        [SerializeField] private Color _uniqueColour = Color.black;

        private Mesh _mesh;
        private Material _material;

        private bool _colliderGenerated;
        private bool _isScan;
        private bool _initialised;

        /// <summary>
        /// Sets the MeshPart type, and whether our mesh will be converted to a scan or not.
        /// </summary>
        /// <param name="layer">The layer to use.</param>
        /// <param name="isScan">Whether this is for a Scan or not.</param>
        public void SetMeshPartType(int layer, bool isScan)
        {
            // Must run before UpdateMeshPartVisuals, which uses _mesh without checking for null.
            Initialise();

            _isScan = isScan;
            gameObject.layer = layer;
        }

        /// <summary>
        /// Sets the material instance to use for this mesh part.
        /// </summary>
        /// <param name="material">The instance material reference.</param>
        public void SetMaterial(Material material)
        {
            _meshRenderer.material = material;
            _material = material;
            // Passes the object's world position to the shader, so the material must be set after
            // the object is placed.
            material.SetVector("_CintooPos", transform.position);
        }

        /// <summary>
        /// Clears all data on the mesh.
        /// </summary>
        public void ClearMeshData()
        {
            // The filter mesh is this handler's own instance, so it is destroyed instead of left
            // to leak.
            Destroy(_mesh);
            _mesh = null;

            _meshFilter.mesh = null;
            if (_meshCollider.sharedMesh != null)
            {
                // Destroying the shared collider mesh also covers the non-scan case, where it is
                // the same object as _mesh.
                Destroy(_meshCollider.sharedMesh);
            }
            _meshCollider.sharedMesh = null;
            _colliderGenerated = false;
            _initialised = false;
        }
        /// <summary>
        /// Updates the visuals of the mesh part, including vertices, indices, normals and any other data.
        /// </summary>
        /// <param name="processedMeshPart">The processed mesh part values to assign.</param>
        public void UpdateMeshPartVisuals(ref MeshPartProcessor.ProcessedMeshPart processedMeshPart)
        {
            //If we are updating a scan we need to clear all information first
            if (_isScan)
            {
                // A scan update may carry fewer vertices than before, and setting them without a
                // Clear would leave the old indices pointing out of range.
                _mesh.Clear();
            }

            _mesh.SetVertices(processedMeshPart.Vertices);
            _mesh.SetIndices(processedMeshPart.Indices, processedMeshPart.MeshTopology, 0);

            //Set normals
            if (processedMeshPart.RecalculateNormals)
            {
                _mesh.RecalculateNormals();
            }
            else
            {
                _mesh.SetNormals(processedMeshPart.Normals);
            }

            //Colliders
            if (_colliderGenerated == false)
            {
                //Instance for scan as the collider mesh points to the same one as the filter, can be incxesfully cleared.
                if (_isScan)
                {
                    // A copy, because the Clear call above would otherwise empty the collider on
                    // every scan update.
                    _meshCollider.sharedMesh = Instantiate(_mesh);
                }
                else
                {
                    _meshCollider.sharedMesh = _mesh;
                }

                _colliderGenerated = true;
            }

            //Colours
            if (processedMeshPart.HasColours)
            {
                _mesh.SetColors(processedMeshPart.Colours);
            }

            // Needs the material from SetMaterial; the colour that identifies this part goes to
            // the shader.
            Vector4 uniqueColour = new Vector4(processedMeshPart.UniqueColour.r, processedMeshPart.UniqueColour.g, processedMeshPart.UniqueColour.b, processedMeshPart.UniqueColour.a);
            _material.SetColor("_UniqueColor", uniqueColour);
        }

        /// <summary>
        /// Destroys the gameobject attached to the meshpart handler.
        /// </summary>
        public void DestroyMeshPartHandler()
        {
            ClearMeshData();
            Destroy(gameObject);
        }

        /// <summary>
        /// Initialises the reference for the Unity mesh.
        /// </summary>
        private void Initialise()
        {
            if (_initialised == false)
            {
                _mesh = new Mesh();

                //Set index format to avoid limit of 65k indices
                _mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                _meshFilter.mesh = _mesh;

                _initialised = true;
            }
        }

        /// <summary>
        /// Covers objects destroyed without DestroyMeshPartHandler, so their meshes are still
        /// freed.
        /// </summary>
        private void OnDestroy() => ClearMeshData();
    }
}
