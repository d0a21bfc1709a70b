using System.Collections;
using UnityEngine;


namespace XR.ModelSelect
{
    public class AdditionalFileSelectionButton : BaseAdditionalFileSelectionButton
    {
        /// <summary>
        /// Waits for a cache of the file currently selected by this button.
        /// </summary>
        public override IEnumerator MonitorDownloadToCache()
        {
            // Wait until the base coroutine has finished the download before updating the linked
            // parent button.
            yield return StartCoroutine(base.MonitorDownloadToCache());

            // If this button is referencing a parent (if it's an output), then update the state of that button to match
            // the fact that this button is downloaded.
            if (_linkedModelButton != null)
            {
                _linkedModelButton.UpdateCADFileCachedStatus();
            }
        }
    }
}
