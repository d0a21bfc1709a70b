/*
 * Keeps the process-wide set of outlined objects and switches their outline components on and off.
 * Each entry records whether a manual request added it, so an automatic request cannot remove an
 * outline a manual one set. Add and Remove go through Highlight and DisableHighlight. For CAD
 * nodes, Highlight lights the node and then relights any outlined ancestor in the same assembly,
 * so the ancestor's effect is enabled last. When subscribed to a manipulation manager, each
 * manipulation state change blinks every stored outline off and back on.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;
using TS_Outlines;
using XR.Assembly;

namespace XR.ProductStructure
{
    /// <summary>
    /// A static class which encapsulates all of the active outline effects in the scene.
    /// </summary>
    public static class ActiveOutlineEffects
    {
        /// <summary>
        /// Keyed by the outlined object; the value is true when the outline was added by a manual
        /// request.
        /// </summary>
        private static readonly Dictionary<IOutlinable, bool> _activeOutlineEffects = new Dictionary<IOutlinable, bool>();

        public static bool Contains(IOutlinable outlinable) => _activeOutlineEffects.ContainsKey(outlinable);

        /// <summary>
        /// Routes to Add or Remove; the bool result is theirs, not the outline's final state.
        /// </summary>
        public static bool SetOutlineEffectActive(IOutlinable outlinable, bool active, bool manualRequest = false)
        {
            if (active) { return Add(outlinable, manualRequest); }
            return Remove(outlinable, manualRequest);
        }


        /// <summary>
        /// Returns true only when the object is newly stored or an automatic entry is upgraded to
        /// manual. For an automatic entry, Add(x, true) flips the value to true and returns true;
        /// for a manual entry, Add(x, false) changes nothing and returns false.
        /// </summary>
        public static bool Add(IOutlinable thing, bool manualRequest = false, Color? colour = null)
        {
            var addedSuccess = false;
            if (thing != null && thing.Outline != null)
            {
                // The highlight is reapplied even when the entry already exists and nothing else
                // changes.
                Highlight(thing, manualRequest);
                if (!_activeOutlineEffects.ContainsKey(thing))
                {
                    _activeOutlineEffects.Add(thing, manualRequest);
                    // The colour is applied after Highlight, so it overrides the colour
                    // HighlightNode set, but only on the two paths that return true.
                    if (colour.HasValue) { UpdateColour(thing, colour.Value); }

                    addedSuccess = true;
                }
                else if (manualRequest && _activeOutlineEffects[thing] != manualRequest)
                {
                    _activeOutlineEffects[thing] = manualRequest;
                    if (colour.HasValue) { UpdateColour(thing, colour.Value); }

                    addedSuccess = true;
                }
            }
            return addedSuccess;
        }

        public static bool Remove(IOutlinable thing, bool manualRequest = false)
        {
            var removedSuccess = false;
            if (thing != null && _activeOutlineEffects.ContainsKey(thing))
            {
                var okToRemove = true;
                // A manual request removes any entry. An automatic request removes only automatic
                // entries, so Remove(x, false) on a manual entry returns false and leaves the
                // outline lit.
                if (!manualRequest && _activeOutlineEffects[thing] != manualRequest) { okToRemove = false; }

                if (okToRemove)
                {
                    _activeOutlineEffects.Remove(thing);
                    DisableHighlight(thing);
                    removedSuccess = true;
                }
            }
            return removedSuccess;
        }

        /// <summary>
        /// Clears every entry whatever its manual flag; only CAD nodes whose outline was still
        /// enabled are reported over the network as switched off.
        /// </summary>
        public static void RemoveAll()
        {
            foreach (var thing in _activeOutlineEffects.Keys)
            {
                if (thing != null && thing.Outline != null && thing.Outline.enabled)
                {
                    thing.Outline.enabled = false;

                    if (thing is CADNode node) { BaseProductStructureManager.Instance.NetworkOutlineStateChange(node, false); }
                }
            }
            _activeOutlineEffects.Clear();
        }

        /// <summary>
        /// Unlike UpdateVisuals, this and UpdateMode do not check Outline for null, so callers
        /// must.
        /// </summary>
        public static void UpdateColour(IOutlinable thing, Color colour) => thing.Outline.OutlineColor = colour;

        public static void UpdateVisuals(IOutlinable thing, Color colour, float width, OutlineMode mode)
        {
            if (thing.Outline == null) { return; }

            thing.Outline.OutlineColor = colour;
            thing.Outline.OutlineWidth = width;
            thing.Outline.OutlineMode  = mode;
        }

        public static void UpdateMode(IOutlinable thing, OutlineMode mode) => thing.Outline.OutlineMode = mode;

        public static bool NodeIsHighlighted(CADNode node) => _activeOutlineEffects.ContainsKey(node);

        /// <summary>
        /// Disables every OutlineExt on the transform and its descendants, inactive ones included,
        /// but leaves the stored entries in place.
        /// </summary>
        public static void KillOutlinesOnObject(Transform top)
        {
            var outlinesChild = top.GetComponentsInChildren<OutlineExt>(includeInactive: true);
            foreach (var outline in outlinesChild)
            {
                outline.enabled = false;
            }
        }

        // PRIVATE FUNCTIONALITY

        private static void Highlight(IOutlinable thing, bool manualRequest = false)
        {
            if (thing is CADNode node)
            {
                HighlightNode(node, manualRequest);
                return;
            }

            if (thing.Outline == null) { return; }
            thing.Outline.enabled = true;
        }

        /// <summary>
        /// This method essentially handles the cases to do with nested nodes in a CAD structure.
        /// Because of the CAD semantic model, an effect can be lost if another has
        /// been applied to a higher level ancestor node relative to it, the solution: re-apply
        /// outline effect to any appropriately related ancestor nodes *after* this node has been
        /// highlighted.
        /// </summary>
        private static void HighlightNode(CADNode node, bool manualRequest = false)
        {
            var nodesToRehilight = GetNodesToReHighlight(node);

            // An outlined ancestor A is switched off, the node is lit with its colour, and A is
            // switched on again, so A's effect is the one enabled last.
            foreach (var ancestor in nodesToRehilight) { ancestor.Outline.enabled = false; }
            
            node.Outline.enabled      = true;
            node.Outline.OutlineColor = node.GetOutlineEffectColour(manualRequest);

            foreach (var ancestor in nodesToRehilight) { ancestor.Outline.enabled = true; }
        }

        private static void DisableHighlight(IOutlinable thing)
        {
            if (thing != null && thing.Outline != null) { thing.Outline.enabled = false; }
        }

        /// <summary>
        /// This method searches through all active, outlined nodes for any that are ancestors of
        /// the current CADNode passed through. Doing this allows us to "re-highlight" those
        /// ancestor nodes if they exist.
        /// </summary>
        /// <param name="node"> The CAD Node to re-highlight ancestor nodes for. </param>
        /// <returns> The list of ancestor nodes that need re-highlighting. </returns>
        private static List<CADNode> GetNodesToReHighlight(CADNode node)
        {
            var toReHighlight = new List<CADNode>();
            foreach (var outlinable in _activeOutlineEffects.Keys)
            {
                if (!(outlinable is CADNode cadNode)) { continue; }
                // Only nodes of the same assembly are compared, so ancestry is never tested across
                // assemblies.
                if (node.Assembly != cadNode.Assembly) { continue; }
                if (!cadNode.IsAncestorOf(node)) { continue; }

                toReHighlight.Add(cadNode);
            }

            return toReHighlight;
        }

        private static async void OnManipulationStateChange(bool manipulationOn)
        {
            // Keys are copied into a new list because the loop may remove entries from the
            // dictionary.
            foreach (var thing in new List<IOutlinable>(_activeOutlineEffects.Keys))
            {
                if (thing == null || thing.Outline == null)
                {
                    _activeOutlineEffects.Remove(thing);
                    continue;
                }

                thing.Outline.enabled = false;
            }
            // Waits 100 milliseconds before re-enabling. The manipulationOn argument is not read,
            // so starting and ending a manipulation both cause the same off-then-on cycle.
            await Task.Delay(100);
            foreach (var thing in new List<IOutlinable>(_activeOutlineEffects.Keys))
            {
                if (thing == null || thing.Outline == null)
                {
                    _activeOutlineEffects.Remove(thing);
                    continue;
                }

                thing.Outline.enabled = true;
            }
        }

        /// <summary>
        /// Subscribe and unsubscribe with the same manager, or the handler stays attached to the
        /// old one.
        /// </summary>
        public static void MonitorManipulationChanges(bool monitor, ManipulationManager manipManager)
        {
            if (monitor)
            {
                manipManager.OnManipulationStateChange += OnManipulationStateChange;
                return;
            }
            manipManager.OnManipulationStateChange -= OnManipulationStateChange;
        }
    }
}
