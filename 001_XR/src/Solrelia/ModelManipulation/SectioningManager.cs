using System.Collections.Generic;
using Solrelia.Sectioning;
using UnityEngine;

namespace Solrelia.ModelManipulation
{
    /// <summary>
    /// Puts the sectioning materials on the objects inside the manipulation box and puts their own
    /// materials back when sectioning ends. Each material whose shader has a lookup entry is replaced
    /// by that entry's opaque or transparent material, keeping its colour and main texture.
    /// </summary>
    public class SectioningManager : MonoBehaviour
    {
        [SerializeField] private SectioningMaterialLookup[] _materialLookups = new SectioningMaterialLookup[0];

        /// <summary>
        /// Render queues from this value up are drawn as transparent.
        /// </summary>
        private const int TRANSPARENT_RENDER_QUEUE = 3000;

        private readonly Dictionary<Renderer, Material[]> _originalMaterials = new Dictionary<Renderer, Material[]>();
        private readonly Dictionary<Material, Material> _replacementMaterials = new Dictionary<Material, Material>();

        public bool IsSectioningOn { get; private set; }

        /// <summary>
        /// Starts sectioning the renderers under the given roots, ending any sectioning still on.
        /// </summary>
        public void Initialise(Transform[] sectioningRoots)
        {
            if (IsSectioningOn)
            {
                EndSectioning();
            }

            if (sectioningRoots != null)
            {
                foreach (var root in sectioningRoots)
                {
                    if (root == null) continue;

                    foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
                    {
                        ReplaceMaterials(renderer);
                    }
                }
            }

            IsSectioningOn = true;
        }

        /// <summary>
        /// Gives every sectioned renderer that still exists its own materials back.
        /// </summary>
        public void EndSectioning()
        {
            foreach (var entry in _originalMaterials)
            {
                if (entry.Key != null)
                {
                    entry.Key.sharedMaterials = entry.Value;
                }
            }
            _originalMaterials.Clear();

            foreach (var replacement in _replacementMaterials.Values)
            {
                if (replacement != null)
                {
                    Destroy(replacement);
                }
            }
            _replacementMaterials.Clear();

            IsSectioningOn = false;
        }

        private void ReplaceMaterials(Renderer renderer)
        {
            if (renderer == null || _originalMaterials.ContainsKey(renderer)) return;

            var originals = renderer.sharedMaterials;
            var sectioned = new Material[originals.Length];
            bool replacedAny = false;

            for (int i = 0; i < originals.Length; i++)
            {
                sectioned[i] = GetReplacement(originals[i]);
                replacedAny |= sectioned[i] != originals[i];
            }

            if (replacedAny)
            {
                _originalMaterials[renderer] = originals;
                renderer.sharedMaterials = sectioned;
            }
        }

        /// <summary>
        /// The sectioning copy of a material, made once per original; the original itself when its
        /// shader has no lookup entry.
        /// </summary>
        private Material GetReplacement(Material original)
        {
            if (original == null) return null;

            if (_replacementMaterials.TryGetValue(original, out var existing))
            {
                return existing;
            }

            var lookup = FindLookup(original.shader);
            if (lookup == null) return original;

            bool transparent = original.renderQueue >= TRANSPARENT_RENDER_QUEUE || original.color.a < 1f;
            var template = transparent ? lookup.ReplacementTransparentMaterial : lookup.ReplacementOpaqueMaterial;
            if (template == null) return original;

            var replacement = new Material(template)
            {
                name = original.name + " (Sectioning)",
                color = original.color,
                mainTexture = original.mainTexture
            };
            _replacementMaterials[original] = replacement;
            return replacement;
        }

        private SectioningMaterialLookup FindLookup(Shader shader)
        {
            if (shader == null || _materialLookups == null) return null;

            foreach (var lookup in _materialLookups)
            {
                if (lookup != null && lookup.OriginalShader != null && lookup.OriginalShader.name == shader.name)
                {
                    return lookup;
                }
            }

            return null;
        }

        private void OnDestroy()
        {
            EndSectioning();
        }
    }
}
