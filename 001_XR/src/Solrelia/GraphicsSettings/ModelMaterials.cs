/*
 * Groups the three materials a model can be drawn with, opaque, transparent and point cloud, in
 * one editor asset.
 */
using UnityEngine;

namespace Solrelia.GraphicsSettings
{
    [CreateAssetMenu(fileName="ModelMaterials", menuName = "Solrelia/Graphics Settings/ModelMaterials")]
    public class ModelMaterials : ScriptableObject
    {
        public Material OpaqueMaterial;
        public Material TransparentMaterial;
        public Material PointCloudMaterial;
    }
}
