/*
 * Shows a row's description by writing it into a tooltip assigned in the Inspector, filling the
 * base selection row's SetDescription hook.
 */
using UnityEngine;
using XR.Utility;

namespace XR.ManageCache
{
    public class CacheSelectionRow : BaseCacheSelectionRow
    {
        [SerializeField] private UITooltipBehaviour _alternativeNamesTooltip = null;

        protected override void SetDescription(string description)
        {
            _alternativeNamesTooltip.Description = description;
        }
    }
}
