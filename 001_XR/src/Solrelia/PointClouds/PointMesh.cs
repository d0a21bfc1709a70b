/*
 * Turns a PointMeshData into a point-topology mesh on this object, reports its bounds to
 * PointCloudManager, and destroys the mesh along with the component.
 */
using UnityEngine;

namespace Solrelia.PointClouds
{
    public class PointMesh : MonoBehaviour
    {
        [SerializeField] private MeshFilter _meshFilter;
        [SerializeField] private MeshRenderer _meshRenderer;

        private PointMeshData _pointMeshData;
        private int _index;
        private Mesh _mesh;

        public void OnInstantiate(int index, PointMeshData pointMeshData, Material material)
        {
            _index = index;
            _pointMeshData = pointMeshData;

            CreateMeshFilter();

            _meshRenderer.material = material;
        }

        private void CreateMeshFilter()
        {
            Mesh mesh = new Mesh();
            _mesh = mesh;
            mesh.SetVertices(_pointMeshData.Vertices);

            // Points topology draws one point per index, so each entry in Indices must be a valid
            // position in Vertices; colours line up with vertices by position.
            mesh.SetIndices(_pointMeshData.Indices.ToArray(), MeshTopology.Points, 0);

            mesh.SetColors(_pointMeshData.Colours);

            _meshFilter.sharedMesh = mesh;

            PointCloudManager.Instance.EncapsulateNewMeshInBounds(_meshRenderer.bounds);
        }

        private void OnDestroy()
        {
            if (_mesh != null)
            {
                // A Mesh created with new is a separate object that is not freed with the
                // GameObject, so it is destroyed here.
                Destroy(_mesh);
            }
        }
    }
}
