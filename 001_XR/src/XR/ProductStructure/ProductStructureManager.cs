/*
 * Reports to the product structure manager whether swap components are ready.
 */
using UnityEngine;
using Solrelia.SwapComponent;

namespace XR.ProductStructure
{
    public class ProductStructureManager : BaseProductStructureManager
    {
        #region MONOBEHAVIOUR FUNCTIONS
        /// <summary>
        /// With no SwapComponentManager there is nothing to wait for, so the result is true.
        /// Otherwise it is true only once that manager's networked late join has been processed.
        /// </summary>
        protected override bool SwapComponentLoaded()
        {
            bool loaded = false;
            if(SwapComponentManager.Instance != null)
            {
                if(SwapComponentManager.Instance.NetworkedLateJoinProcessed)
                {
                    loaded = true;
                }
            }
            else
            {
                loaded = true;
            }
            return loaded;
        }
        #endregion
    }
}
