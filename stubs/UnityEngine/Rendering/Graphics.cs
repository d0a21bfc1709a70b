// Stand-in for Unity's immediate drawing and capture (UnityEngine.Graphics, GL, Gizmos, ScreenCapture) and
// UnityEngine.Experimental.Rendering's GraphicsFormat: nothing is drawn. Texture copies between readable
// textures copy their pixels; a screenshot is a blank texture of the screen's size.
using System;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        /// <summary>Copies the pixels when both are readable textures; a render texture holds none, so the target keeps its own.</summary>
        public static void CopyTexture(Texture src, Texture dst)
        {
            if (src is Texture2D from && dst is Texture2D to && from.width == to.width && from.height == to.height)
                to.SetPixels(from.GetPixels());
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render target; nothing is drawn, so there is nothing to clear.</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
    }

    /// <summary>Editor scene-view drawing: the color is kept, nothing is drawn in a player.</summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public static class ScreenCapture
    {
        /// <summary>A blank texture of the screen's size times superSize: nothing is rendered to capture.</summary>
        public static Texture2D CaptureScreenshotAsTexture() => CaptureScreenshotAsTexture(1);
        public static Texture2D CaptureScreenshotAsTexture(int superSize)
        {
            int scale = Math.Max(1, superSize);
            return new Texture2D(Screen.width * scale, Screen.height * scale, TextureFormat.RGBA32, false);
        }
    }

    static class GraphicsFormatUtility
    {
        internal static TextureFormat ToTextureFormat(GraphicsFormat format) => format switch
        {
            GraphicsFormat.R16G16B16A16_SFloat => TextureFormat.RGBAHalf,
            GraphicsFormat.R32G32B32A32_SFloat => TextureFormat.RGBAFloat,
            _ => TextureFormat.RGBA32
        };

        internal static GraphicsFormat FromRenderTextureFormat(RenderTextureFormat format) => format switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => GraphicsFormat.R16G16B16A16_SFloat,
            RenderTextureFormat.Depth => GraphicsFormat.None,
            _ => GraphicsFormat.R8G8B8A8_SRGB
        };
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None = 0,
        R8G8B8A8_SRGB = 4,
        R8G8B8A8_UNorm = 8,
        R16G16B16A16_SFloat = 48,
        R32G32B32A32_SFloat = 52
    }

    [Flags]
    public enum TextureCreationFlags { None = 0, MipChain = 1, Crunch = 64 }
}
