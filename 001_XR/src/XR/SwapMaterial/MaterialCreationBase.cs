/*
 * Abstract component contract for material creators that toggle whether saving is possible.
 */
using UnityEngine;

namespace XR.SwapMaterial
{
    public abstract class MaterialCreationBase : MonoBehaviour
    {
        public abstract void SetSaveStatus(bool savePossible);
    }
}
