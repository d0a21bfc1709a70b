/*
 * Scene-wide lookup that maps library names to sprites for layouts. GetSpriteForLibrary returns
 * the first serialized entry whose name matches exactly, with white as the colour; an unknown name
 * returns the fallback sprite and fallback colour. The parameterless overload always returns the
 * fallback sprite. Each Awake overwrites Instance, so the last one to wake wins.
 */
using System;
using UnityEngine;

namespace XR.ProductionLayout
{
    /// <summary>
    /// Stores some global data about Production Layouts
    /// </summary>
    public class LayoutData : MonoBehaviour
    {
        public static LayoutData Instance { get; private set; }

        [SerializeField]
        private Color fallbackColour = Color.white;

        public Sprite GetSpriteForLibrary(String libName, out Color colour)
        {
            colour = Color.white;
            foreach(LibrarySprite item in librarySprites)
            {
                if(item.libName == libName)
                {
                    return item.libSprite;
                }
            }
            colour = fallbackColour;
            return fallbackSprite;
        }

        public Sprite GetSpriteForLibrary()
        {
            return fallbackSprite;
        }

        [SerializeField]
        private LibrarySprite[] librarySprites;

        [SerializeField]
        private Sprite fallbackSprite;

        [Serializable]
        private struct LibrarySprite
        {
            public string libName;
            public Sprite libSprite;
        }

        void Awake()
        {
            Instance = this;
        }
    }
}
