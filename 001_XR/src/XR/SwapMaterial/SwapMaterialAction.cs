/*
 * Holds per-renderer material snapshots for one step and writes them back on Undo or Redo, then
 * refreshes the minimap render when a minimap manager exists.
 */
using System.Collections.Generic;
using Solrelia.Minimap;
using UnityEngine;

namespace XR.SwapMaterial
{
    /// <summary>
    /// Defines a set of renderers that have an undo/redo state of material
    /// </summary>
    public class SwapMaterialAction
    {
        /// <summary>
        /// The constructors replace these initializers with the passed dictionaries, which are used
        /// directly rather than copied.
        /// </summary>
        readonly Dictionary<Renderer, Material> _undoRendererStates = new Dictionary<Renderer, Material>();
        readonly Dictionary<Renderer, Material> _redoRendererStates = new Dictionary<Renderer, Material>();

        public SwapMaterialAction(Dictionary<Renderer, Material> undoRendererStates, Dictionary<Renderer, Material> redoRendererStates)
        {
            _undoRendererStates = undoRendererStates;
            _redoRendererStates = redoRendererStates;
        }

        /// <summary>
        /// Redo states stay empty here, so Redo changes no renderers but still refreshes the
        /// minimap.
        /// </summary>
        public SwapMaterialAction(Dictionary<Renderer, Material> undoRendererStates)
        {
            _undoRendererStates = undoRendererStates;
        }


        public void Undo()
        {
            foreach (Renderer rend in _undoRendererStates.Keys)
            {
                // Renderers destroyed since the snapshot compare equal to null under Unity's
                // overloaded ==, so they are skipped.
                if (rend != null)
                {
                    rend.sharedMaterial = _undoRendererStates[rend];
                }
            }
            
            MinimapManager.Instance?.UpdateMapRender();

        }

        public void Redo()
        {
            foreach (Renderer rend in _redoRendererStates.Keys)
            {
                if (rend != null)
                {
                    rend.sharedMaterial = _redoRendererStates[rend];
                }
            }


            MinimapManager.Instance?.UpdateMapRender();
        }


    }
}
