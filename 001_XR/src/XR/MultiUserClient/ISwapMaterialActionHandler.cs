using XR.SwapMaterial;

namespace XR.MultiUserClient
{
    /// <summary>
    /// Handles requests to network and sync material swap actions.
    /// </summary>
    public interface ISwapMaterialActionHandler
    {
        /// <summary>
        /// Toggles whether this handler acts on material requests at all.
        /// </summary>
        void SetActiveState(bool isActive);
        void ResetMaterials();
        /// <summary>
        /// Takes the typed MaterialSelectionMode; the listener receives it as an int.
        /// </summary>
        void ResetMaterial(string pathName, MaterialSelectionMode mode);
        /// <summary>
        /// Material properties are serialized into a string before they are sent.
        /// </summary>
        void ChangeMaterial(string pathName, MaterialSelectionMode mode, string materialProperties);
        void ChangeConfiguration(int index);
        /// <summary>
        /// Called once late-join material state has been applied.
        /// </summary>
        void ProcessedLateJoinState();
    }
}
