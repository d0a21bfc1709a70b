// Stand-in for Unity's TextMeshPro package (TMPro.TMP_FontAsset): a font asset reference that text components
// keep; no glyphs are loaded.
using UnityEngine;

namespace TMPro
{
    public abstract class TMP_Asset : ScriptableObject
    {
        public Material material;
    }

    public class TMP_FontAsset : TMP_Asset
    {
    }
}
