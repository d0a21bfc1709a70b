using TMPro;
using UnityEngine;

namespace XR.VersionCompatibility
{
    /// <summary>
    /// Component class that ensures the attached TMP text component is always displaying the current game version.
    /// </summary>
    [RequireComponent(typeof(TextMeshProUGUI))]
    [ExecuteInEditMode]
    public class VersionNumberTextDisplay : MonoBehaviour
    {
        private void SetVersion()
        {
            // RequireComponent keeps a TextMeshProUGUI on this object. Application.version is the
            // player's version setting.
            GetComponent<TextMeshProUGUI>().text = $"Version: {Application.version}";
        }

        // Using Start so this can run at runtime
        private void Start()
        {
            SetVersion();
        }

        // OnValidate is triggered when in editor mode (including when entering play mode)
        private void OnValidate()
        {
            SetVersion();
        }
    }
}
