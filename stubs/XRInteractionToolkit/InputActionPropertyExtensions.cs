// Stand-in for XR Interaction Toolkit's UnityEngine.XR.Interaction.Toolkit.Inputs.InputActionPropertyExtensions:
// enables or disables the action of an InputActionProperty only when the property holds it directly (an
// action reached through a reference belongs to its asset, which enables it).
using UnityEngine.InputSystem;

namespace UnityEngine.XR.Interaction.Toolkit.Inputs
{
    public static class InputActionPropertyExtensions
    {
        public static void EnableDirectAction(this InputActionProperty property)
        {
            if (property.reference != null) return;
            property.action?.Enable();
        }

        public static void DisableDirectAction(this InputActionProperty property)
        {
            if (property.reference != null) return;
            property.action?.Disable();
        }
    }
}
