/*
 * Models the root "File" element of a PMI XML document and turns its tree of parts, symbol
 * groupings and views into rows of a UI list. After deserialization, SanitizeElement prunes empty
 * parts and views. CalculatePMIElementCounts then totals the elements of the part tree.
 * SetPMIElementRowRecursive and SetPMIViewElements hand out rows from a shared list by index, and
 * each child returns the last index it used so its next sibling starts after it. Fields marked
 * XmlIgnore are not read from the file.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using UnityEngine;

namespace SELVOTIA
{
    [System.Xml.Serialization.XmlRootAttribute("File")]
    public class PMIDefinition : PMIElement
    {
        /// <summary>
        /// Stays at 1.0 unless InitialiseRoot finds the root geometry part.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public float RootScale = 1.0f;

        [XmlAttribute("tag")]
        public string Tag;

        [XmlElement("Part")]
        public List<PMIPart> Parts;

        [XmlElement("View3D")]
        public List<PMIView> Views;

        [XmlElement("Dimension")]
        public List<PMIDimension> Dimensions;

        /// <summary>
        /// Element count of the whole part tree, including one for this definition; only valid once
        /// CalculatePMIElementCounts has run.
        /// </summary>
        [System.Xml.Serialization.XmlIgnoreAttribute]
        public int TotalPMIElementCount;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public int TotalPMIViewsElementCount;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public List<PMIElement> PMISymbolGroupings;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool DefinitionSanitized;

        [System.Xml.Serialization.XmlIgnoreAttribute]
        public bool DefinitionProcessed;

        /// <summary>
        /// Must calculate all PMI Element counts top-down after sanitizing the XML data (otherwise the counts are incorrect)
        /// </summary>
        public void CalculatePMIElementCounts()
        {
            int totalElementCount = 0;

            // Each part recounts its own subtree first, so totals are built bottom-up and no stale
            // child count is added.
            if (Parts != null)
            {
                for (int partIndex = 0; partIndex < Parts.Count; partIndex++)
                {
                    Parts[partIndex].CalculateChildEntries();
                    totalElementCount += Parts[partIndex].TotalPMIElementCount;
                }
            }

            if (PMISymbolGroupings != null && PMISymbolGroupings.Count > 0)
            {
                for (int groupingIndex = 0; groupingIndex < PMISymbolGroupings.Count; groupingIndex++)
                {
                    // A grouping counts itself plus each of its child elements, so a grouping with
                    // 4 children adds 5.
                    totalElementCount += PMISymbolGroupings[groupingIndex].ChildElements.Count + 1;
                }
            }

            // The extra 1 is this definition. Example: two parts totalling 3 each and one grouping
            // of 4 children give 3 + 3 + 5 + 1 = 12.
            TotalPMIElementCount = totalElementCount + 1;
        }

        /// <summary>
        /// Links the row at index to this definition as a visible root, then gives each part and
        /// each grouping the next free index in depth-first order. pmiElementRows must hold at
        /// least as many rows as the traversal consumes, or indexing throws.
        /// </summary>
        public override int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow root = pmiElementRows[index];
            root.LinkElementRow(this, true);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Parts != null)
            {
                for (int p = 0; p < Parts.Count; p++)
                {
                    // Increment index
                    ++index;
                    // Example: index 0 with two parts that have no children. The first part takes
                    // row 1 and returns 1, the second takes row 2, and 2 is returned.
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
        /// Set first level array of parts to not show if empty
        /// </summary>
        public override bool SanitizeElement()
        {
            // sanitize is never set to true, so the definition reports itself as kept even when
            // all of its parts and views are removed.
            bool sanitize = false;

            if (Parts != null)
            {
                // Create a temporary list to avoid a collection modified exception
                List<PMIPart> removeEntriesList = new List<PMIPart>();
                // Removal waits for a second pass so that the indexed loop sees every part before
                // the list shrinks.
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

                for (int e = 0; e < removeEntriesList.Count; e++)
                {
                    Views.Remove(removeEntriesList[e]);
                }
            }

            // Set once both lists are pruned; Dimensions at this level are left untouched.
            DefinitionSanitized = true;

            return sanitize;
        }

        /// <summary>
        /// Uses the same row-linking scheme as SetPMIElementRowRecursive, but over Views only. It
        /// does not return the final index, so a caller cannot chain more rows after it.
        /// </summary>
        public void SetPMIViewElements(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow root = pmiElementRows[index];
            root.LinkElementRow(this, true);

            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }

            if (Views != null && Views.Count > 0)
            {
                for (int v = 0; v < Views.Count; v++)
                {
                    // Increment index
                    ++index;
                    index = Views[v].SetPMIElementRowRecursive(index, pmiElementRows, root);
                }
            }
        }

        public void InitialiseRoot()
        {
            // Parts must be non-null here, since foreach over a null list throws. Only the first
            // part with ID 1 and tag root_geom is used; with no match, RootScale keeps its current
            // value.
            foreach (PMIPart part in Parts)
            {
                if (part.ID == 1 && part.Tag == "root_geom")
                {
                    RootScale = part.Scale;

                    Debug.Log($"[PMI] Root Scale={RootScale}");
                    break;
                }
            }
        }
    }
}
