/*
 * Abstract contract for components that swap, reset and remove material changes and close the swap
 * UI; both optional flags default to false.
 */
using UnityEngine;

namespace XR.SwapMaterial
{
    public abstract class SwapManagerBase : MonoBehaviour
    {
        public abstract void CloseSwapUI();
        public abstract void SwapMaterial(Material newMaterial, bool isInvokedByUser = false);
        public abstract void ResetMaterial();
        public abstract void ResetAllMaterials(bool isInvokedByUser = false);
        public abstract void RemoveMaterialChanges(int instanceId);
    }
}
