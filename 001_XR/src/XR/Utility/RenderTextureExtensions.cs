using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// Utility extension on the Render Texture, used to copy its contents into a readable 2D texture.
    /// </summary>
    internal static class RenderTextureExtensions
    {
        public static Texture2D ToTexture2D(this RenderTexture rTex)
        {
            // RGB24 drops alpha, and no mipmaps are created. The caller owns the new texture.
            Texture2D texture2D = new Texture2D(rTex.width, rTex.height, TextureFormat.RGB24, false);
            RenderTexture currentActiveRT = RenderTexture.active;

            // ReadPixels reads from the active render target, so rTex is made active for the read
            // and the previous target is restored afterwards.
            RenderTexture.active = rTex;
            texture2D.ReadPixels(new Rect(0, 0, rTex.width, rTex.height), 0, 0);
            // ReadPixels only changes the CPU-side copy; Apply uploads it so the texture can be
            // rendered.
            texture2D.Apply();

            RenderTexture.active = currentActiveRT;
            return texture2D;
        }
    }
}
