/*
 * An editor-created asset that tags one URP pipeline asset with a type key for the manager's
 * lookup.
 */
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Solrelia.URPAssetManagement
{
    [CreateAssetMenu(fileName = "URPAsset", menuName = "Solrelia/URPAsset")]
    public class URPAsset : ScriptableObject
    {
        public URPAssetTypeEnum AssetType;
        public UniversalRenderPipelineAsset RenderPipelineAsset;
	}
}
