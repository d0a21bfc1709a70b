/*
 * Maps a Part XML element, which may nest further parts along with views and dimensions. Like the
 * definition, it prunes empty children bottom-up in SanitizeElement and counts its subtree in
 * CalculateChildEntries. SetPMIElementRowRecursive links the part and its descendants to rows by
 * index. Scale reads the scale of its transform string.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;
using XR.Utility;

namespace SELVOTIA
{
    public class PMIPart : PMIElement
    {
        [XmlAttribute("id")]
        public int ID;

        [XmlAttribute("tag")]
        public string Tag;

        /// <summary>
        /// Text form of the part's transform, parsed into a matrix each time Scale is read.
        /// </summary>
        [XmlAttribute("transform")]
        public string Transform;

        [XmlAttribute("MPARTNAME")]
        public string MPartName;

        [XmlAttribute("REFASSYNAME")]
        public string RefAssyName;

        [XmlElement("Part")]
        public List<PMIPart> Parts;

        [XmlElement("View3D")]
        public List<PMIView> Views;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public List<PMIElement> PMISymbolGroupings;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public int TotalPMIElementCount;

        /// <summary>
        /// Run this after sanitizing, because the count covers whatever children remain. Example: a
        /// part with one leaf child part and a grouping of 2 children gives 1 + 3 + 1 = 5.
        /// </summary>
        public void CalculateChildEntries()
        {
            int totalElementCount = 0;

            if (Parts != null)
            {
                for (int partIndex = 0; partIndex < Parts.Count; partIndex++)
                {
                    Parts[partIndex].CalculateChildEntries();
                    totalElementCount += Parts[partIndex].TotalPMIElementCount;
                }
            }

            if (PMISymbolGroupings != null)
            {
                for (int groupingIndex = 0; groupingIndex < PMISymbolGroupings.Count; groupingIndex++)
                {
                    totalElementCount += PMISymbolGroupings[groupingIndex].ChildElements.Count +1 ;
                }
            }

            TotalPMIElementCount = totalElementCount + 1;
        }
        
        public float Scale
        { 
            // Only the x component of the lossy scale is used, so a non-uniform transform is
            // reduced to its x factor.
            get { return Transform.ToMatrix().lossyScale.x; }
        }

        public override int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow root = pmiElementRows[index];
            // Not a root, so the parent's expand state decides whether this row is visible.
            root.LinkElementRow(this);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Parts != null && Parts.Count > 0)
            {
                for (int p = 0; p < Parts.Count; p++)
                {
                    // Increment index
                    ++index;
                    // Each child returns the last row index it used, so the next sibling's rows
                    // start right after that child's subtree.
                    index = Parts[p].SetPMIElementRowRecursive(index, pmiElementRows, root);
                }
            }

            if (PMISymbolGroupings != null)
            {
                for (int p = 0; p < PMISymbolGroupings.Count; p++)
                {
                    // Increment index
                    ++index;
                    index = PMISymbolGroupings[p].SetPMIElementRowRecursive(index, pmiElementRows, root);
                }
            }

            return index;
        }

        /// <summary>
        /// Responsible for removing parts/views that have empty representations. Asseses from the root level downwards.
        /// True if no sub-elements are found or this was recursively removed.
        /// </summary>
        public override bool SanitizeElement()
        {
            bool sanitize = false;

            if (Parts != null)
            {
                // Create a temporary list to avoid a collection modified exception
                List<PMIPart> removeEntriesList = new List<PMIPart>();
                // Children are sanitized before this part is judged, so a part whose only content
                // was pruned becomes empty itself.
                for (int p = 0; p < Parts.Count; p++)
                {
                    if (Parts[p].SanitizeElement())
                    {
                        removeEntriesList.Add(Parts[p]);
                    }
                    
                }

                for (int e = 0; e < removeEntriesList.Count; e++)
                {
                    Parts.Remove(removeEntriesList[e]);
                }
            }

            if (Views != null)
            {
                // Create a temporary list to avoid a collection modified exception
                List<PMIView> removeEntriesList = new List<PMIView>();
                for (int v = 0; v < Views.Count; v++)
                {
                    if (Views[v].SanitizeElement())
                    {
                        removeEntriesList.Add(Views[v]);
                    }
                }

                for (int r = 0; r < removeEntriesList.Count; r++)
                {
                    Views.Remove(removeEntriesList[r]);
                }
            }

            // Dimensions are never pruned, so a part holding any dimension is always kept.
            // Example: a part whose only child is a view with no DimId entries loses that view
            // above, then reports true so its parent removes it.
            if(Parts.Count == 0 && Views.Count == 0 && Dimensions.Count == 0)
            {
                sanitize = true;
            }

            return sanitize;
        }
    }
}
