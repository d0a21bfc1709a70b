using System.Threading;
using UnityEngine;

namespace DalriRa
{
    /// <summary>
    /// Helpers shared by the Cintoo classes: colour ids to colours, the tag properties panel, and the
    /// count of Cintoo user look-ups still running (tag data waits for them).
    /// </summary>
    public static class CintooHelpers
    {
        private static int _cintooUserRequests;

        /// <summary>
        /// Whether any Cintoo user look-up is still running.
        /// </summary>
        public static bool IsRequestingCintooUsers => Volatile.Read(ref _cintooUserRequests) > 0;

        /// <summary>
        /// Counts a Cintoo user look-up as started; each must be ended with EndCintooUserRequest.
        /// </summary>
        public static void BeginCintooUserRequest() => Interlocked.Increment(ref _cintooUserRequests);

        public static void EndCintooUserRequest()
        {
            if (Interlocked.Decrement(ref _cintooUserRequests) < 0)
            {
                Interlocked.Exchange(ref _cintooUserRequests, 0);
            }
        }

        /// <summary>
        /// A colour id packs red, green and blue as 0xRRGGBB; the colour is opaque.
        /// </summary>
        public static Color UintToColour(uint colourID)
        {
            float red = ((colourID >> 16) & 0xFF) / 255f;
            float green = ((colourID >> 8) & 0xFF) / 255f;
            float blue = (colourID & 0xFF) / 255f;
            return new Color(red, green, blue, 1f);
        }

        /// <summary>
        /// A bright colour made from an id, the same for the same id every time.
        /// </summary>
        public static Color ColourFromID(string id)
        {
            if (string.IsNullOrEmpty(id)) return Color.white;

            // FNV-1a, so the hue does not depend on the runtime's string hashing.
            uint hash = 2166136261;
            foreach (char c in id)
            {
                hash ^= c;
                hash *= 16777619;
            }

            return Color.HSVToRGB((hash % 360) / 360f, 0.75f, 0.95f);
        }

        /// <summary>
        /// Opens a properties panel for the tag, in front of the user.
        /// </summary>
        public static CintooTagPropertiesPanel CreateTagPropertiesPanel(CintooTagData tagData)
        {
            var interactionManager = CintooInteractionManager.Instance;
            CintooTagPropertiesPanel panel;

            if (interactionManager != null && interactionManager.TagPropertiesPanelPrefab != null)
            {
                panel = Object.Instantiate(interactionManager.TagPropertiesPanelPrefab, interactionManager.TagPropertiesPanelParent);
            }
            else
            {
                panel = new GameObject("Cintoo Tag Properties").AddComponent<CintooTagPropertiesPanel>();
            }

            panel.Initialise(tagData);
            panel.RepositionPanel();
            return panel;
        }
    }
}
