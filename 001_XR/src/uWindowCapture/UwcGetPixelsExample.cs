/*
 * Each frame, copies a w by h pixel block starting at (x, y) of a captured window into a texture
 * shown on this object's renderer. CreateTextureIfNeeded rebuilds both the texture and the colour
 * buffer whenever w or h change, so the buffer length stays w*h.
 */
using UnityEngine;

namespace uWindowCapture
{
    public class UwcGetPixelsExample : UnityEngine.MonoBehaviour
    {
        [SerializeField] UwcWindowTexture uwcTexture;

        [SerializeField] int x = 100;
        [SerializeField] int y = 100;
        [SerializeField] int w = 64;
        [SerializeField] int h = 32;

        public Texture2D texture;
        Color32[] colors;

        private void CreateTextureIfNeeded()
        {
            if (!texture || texture.width != w || texture.height != h)
            {
                // The buffer and texture are recreated together so GetPixels and SetPixels32
                // always agree on size.
                colors = new Color32[w * h];
                texture = new Texture2D(w, h, TextureFormat.RGBA32, false);
                GetComponent<Renderer>().material.mainTexture = texture;
            }
        }

        void Start()
        {
            CreateTextureIfNeeded();
        }

        void Update()
        {
            CreateTextureIfNeeded();

            var window = uwcTexture.window;
            // Skips frames with no window or a window of zero width.
            if (window == null || window.width == 0)
            {
                return;
            }
            // The texture changes only when GetPixels succeeds; Apply uploads the new pixels.
            if (window.GetPixels(colors, x, y, w, h))
            {
                texture.SetPixels32(colors);
                texture.Apply();
            }
        }

    }
} // end namespace
