/*
 * Tracks which guide object the author is hovering over and draws a white hover outline on it
 * through ActiveOutlineEffects. It also keeps an exclusion list of outlinables, which the hover
 * code never adds or removes. Groups are never outlined or excluded as a whole: both the exclusion
 * calls and the hover code expand a group into the CAD nodes of its member nodes.
 * SetCurrentlyHoveredObject first strips the outlines it added last time and then adds new ones.
 * ClearCurrentlyHoveredObject strips them without adding any. HighlightHoveredObject uses the
 * stored hovered object only as a gate before showing info in the author menu panel.
 */
using Tallafen.Guides.AssemblyGroups;
using Tallafen.Guides.UI;
using System.Collections.Generic;
using TS_Outlines;
using UnityEngine;
using XR.Assembly;
using XR.ProductStructure;

namespace Tallafen.Guides
{
    public static class HighlightedObjectOutlineEffectManager
    {
        /// <summary>
        /// Holds the last hovered object, or a GuideAssembly found above the transform; it is null
        /// when nothing is hovered.
        /// </summary>
        private static IOutlinable _currentlyHoveredObject = null;
        /// <summary>
        /// Outlines added by the hover code, so that the next hover or a clear removes exactly
        /// these.
        /// </summary>
        private static List<IOutlinable> _activeHoverHighlights = new List<IOutlinable>();
        /// <summary>
        /// Outlinables the hover code leaves alone: it neither adds nor removes their outlines.
        /// </summary>
        private static List<IOutlinable> _outlinesToExclude = new List<IOutlinable>();
        
        //Because assembly origins use the object to highlight your transform,
        //and we don't want to be able to see the assembly origin using the outline effect
        public static void AddToExclusionList(IOutlinable outlinable)
        {
            // Groups are expanded recursively into their member nodes' CAD nodes, and the group
            // itself is never stored; repeated entries are ignored.
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach(GuideAssemblyNode node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    AddToExclusionList(node.CADNode);
                }
                return;
            }

            if(!_outlinesToExclude.Contains(outlinable))
                _outlinesToExclude.Add(outlinable);
        }

        public static void RemoveFromExclusionList(IOutlinable outlinable)
        {
            // Uses the same expansion as AddToExclusionList, so adding and then removing a group
            // cancel out.
            if (outlinable as AssemblyNodeGroup != null)
            {
                foreach (GuideAssemblyNode node in (outlinable as AssemblyNodeGroup).NodesInGroup)
                {
                    RemoveFromExclusionList(node.CADNode);
                }
                return;
            }
            
            if(_outlinesToExclude.Contains(outlinable))
                _outlinesToExclude.Remove(outlinable);
        }
        
        public static void HighlightHoveredObject(GuidesObject guidesObject, Transform hoveredTransform = null)
        {
            // Does nothing unless something is currently hovered. With a guides object and no
            // transform, that object's info is shown; otherwise guidesObject is read as an
            // assembly, and the node under hoveredTransform is shown.
            if (_currentlyHoveredObject != null)
            {
                if (guidesObject && hoveredTransform == null)
                {
                    AuthorMenuInfoPanel.Instance.ShowInfoForGuidesObject(guidesObject);
                    return;
                }
                AuthorMenuInfoPanel.Instance.ShowInfoForNode(guidesObject.AsAssembly, hoveredTransform);
            }
        }

        public static void SetCurrentlyHoveredObject(Transform transform, IOutlinable hoveredObject)
        {
            // Ignored outside Author mode, so existing hover outlines stay until they are cleared.
            if(GuidesManager.Instance.CurrentMode != GuidesManager.Mode.Author)
                return;
            
            // Assembly nodes are outlined through their CADNode, which matches how exclusions are
            // stored.
            if (hoveredObject is GuideAssemblyNode)
                hoveredObject = (hoveredObject as GuideAssemblyNode).CADNode;
            
            foreach (IOutlinable previousHoverOutline in _activeHoverHighlights)
            {
                // Excluded entries are skipped, so their outline is left as it is.
                if(!_outlinesToExclude.Contains(previousHoverOutline))
                    ActiveOutlineEffects.Remove(previousHoverOutline, false);
            }
            _activeHoverHighlights.Clear();

            if (hoveredObject != null)
            {
                _currentlyHoveredObject = hoveredObject;
             
                if (hoveredObject as AssemblyNodeGroup != null)
                {
                    foreach (GuideAssemblyNode node in (hoveredObject as AssemblyNodeGroup).NodesInGroup)
                    {
                        if(!_outlinesToExclude.Contains(node.CADNode))
                        {
                            // The node counts as a hover highlight both when Add succeeds and when
                            // its outline already exists, so the next hover removes it in either
                            // case.
                            if (ActiveOutlineEffects.Add(node.CADNode, false) ||
                                ActiveOutlineEffects.Contains(node.CADNode))
                            {
                                _activeHoverHighlights.Add(node.CADNode);
                                ActiveOutlineEffects.UpdateVisuals(node.CADNode, Color.white, 1, OutlineMode.OutlineVisible);
                            }
                        }
                    }

                    return;
                }

                if (!_outlinesToExclude.Contains(hoveredObject))
                {
                    if (ActiveOutlineEffects.Add(hoveredObject, false) ||
                        ActiveOutlineEffects.Contains(hoveredObject))
                    {
                        _activeHoverHighlights.Add(hoveredObject);
                        // Sets white visuals in OutlineVisible mode, the same as for each group
                        // member above.
                        ActiveOutlineEffects.UpdateVisuals(hoveredObject, Color.white, 1, OutlineMode.OutlineVisible);
                        return;
                    }
                }
            }
            else
            {
                // With no hovered object, the hovered state becomes the GuideAssembly above the
                // transform, so HighlightHoveredObject can still show node info.
                _currentlyHoveredObject = transform.GetComponentInParent<GuideAssembly>();

                var cadNode = hoveredObject as CADNode;

                if (cadNode != null && !_outlinesToExclude.Contains(cadNode))
                {
                    if (ActiveOutlineEffects.Add(cadNode, false) ||
                        ActiveOutlineEffects.Contains(cadNode))
                    {
                        _activeHoverHighlights.Add(cadNode);
                        cadNode.SetOutlineEffectVisuals(1, Color.white, OutlineMode.OutlineVisible);   
                    }
                }
            }
        }

        public static void ClearCurrentlyHoveredObject()
        {
            foreach (IOutlinable previousHoverOutline in _activeHoverHighlights)
            {
                if(!_outlinesToExclude.Contains(previousHoverOutline)) 
                    ActiveOutlineEffects.Remove(previousHoverOutline, false);
            }

            _activeHoverHighlights.Clear();
            // Cleared only after the outlines are removed.
            _currentlyHoveredObject = null;
        }
    }
}
