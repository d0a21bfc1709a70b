namespace Solrelia.MixedReality
{
    using UnityEngine;
    
    /// <summary>
    /// This class can be attached to objects to ensure they are enabled only if mixed reality has been initialised.
    /// </summary>
    public class EnableIfMixedRealitySupported : MonoBehaviour
    {
        /// <summary>
        /// MixedRealityManager.Awake must have run first. Otherwise Instance is null and the object
        /// stays disabled. This only runs if the object starts active.
        /// </summary>
        private void Awake()
        {
            MixedRealityManager mixedRealityManager = MixedRealityManager.Instance;
            if (mixedRealityManager == null || !mixedRealityManager.MixedRealityPossible)
            {
                gameObject.SetActive(false);
                return;
            }

            if (mixedRealityManager != null && mixedRealityManager.MixedRealityPossible)
            {
                gameObject.SetActive(true);
            }
         }
    }
}
