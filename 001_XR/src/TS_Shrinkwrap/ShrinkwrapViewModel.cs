/*
 * Keeps the parsed shrinkwrap definition and toggles its internal objects when asked.
 */
using XR;
using XR.Animation;
using XR.External;
using UnityEngine;

namespace TS_Shrinkwrap
{
    public class ShrinkwrapViewModel : MonoBehaviour
    {
        private ShrinkwrapDefinition _shrinkwrapDef;

        public void ShowShrinkwrapView(string zipFileName, ShrinkwrapDefinition shrinkwrapDef)
        {
            _shrinkwrapDef = shrinkwrapDef;
            _shrinkwrapDef.InitializeReferences();
            // Visibility starts true, so this first toggle hides the internal objects once their
            // references are resolved.
            _shrinkwrapDef.ToggleInternalObjectsVisibility();
        }

        public void ToggleShrinkwrapVisibility()
        {
            // Toggles before a definition has been shown do nothing.
            if (_shrinkwrapDef != null)
            {
                _shrinkwrapDef.ToggleInternalObjectsVisibility();
            }
        }

    }
}
