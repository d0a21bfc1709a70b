namespace XR.MultiUserClient
{
    /// <summary>
    /// Syncing of material swap changes between network session users.
    /// </summary>
    public interface ISwapMaterialActionListener
    {
        /// <summary>
        /// The handler must be set before material calls can be forwarded.
        /// </summary>
        void SetActionHandler(ISwapMaterialActionHandler handler);
        void ResetMaterials();
        /// <summary>
        /// The selection mode is the int value of MaterialSelectionMode.
        /// </summary>
        void ResetMaterial(string path, int selectionMode);
        void SelectModel(string path, int selectionMode);
        void ChangeMaterial(int instanceId, string pathName, int mode, string materialData);
        void ChangeConfiguration(int index);
        /// <summary>
        /// Drops every material change held for the given instance.
        /// </summary>
        void RemoveMaterialChanges(int instanceId);
    }
}
