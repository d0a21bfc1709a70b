using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// The mesh part handlers of MeshPartProcessor: one object per mesh part, made under its Cintoo
    /// node the first time the part arrives, with the node's scan or model material.
    /// </summary>
    public partial class MeshPartProcessor
    {
        [Header("Mesh Part Handlers")]
        [SerializeField] private MeshPartHandler _meshPartHandlerPrefab;
        [SerializeField] private int _meshPartLayer;

        /// <summary>
        /// The handler of part meshPartID of node meshID, made on first use.
        /// </summary>
        private MeshPartHandler GetMeshPartHandler(string meshID, uint meshPartID, int materialIndex)
        {
            MeshPartHandler[] handlers = _meshPartDictionary[meshID];
            MeshPartHandler handler = handlers[meshPartID];
            if (handler != null)
            {
                return handler;
            }

            ICintooNode node = _cintooNodeDictionary[meshID];
            handler = Instantiate(_meshPartHandlerPrefab, node.GetNodeTransform());
            handler.name = meshID + " part " + meshPartID;

            bool isScan = node.GetCintooNodeType() == CintooNodeType.Scan;
            handler.SetMeshPartType(_meshPartLayer, isScan);
            handler.SetMaterial(isScan
                ? _cintooMaterialManager.GetScanMaterial(meshID, (uint)materialIndex)
                : _cintooMaterialManager.GetModelMaterial(meshID, materialIndex));

            handlers[meshPartID] = handler;
            return handler;
        }
    }
}
