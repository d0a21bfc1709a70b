/*
 * Holds the internal-object list and the root name from the XML. InitializeReferences finds the
 * root GameObject, collects it and every descendant, and maps each XML entry to the first object
 * whose name and parent name match. ToggleInternalObjectsVisibility then sets the active state of
 * every mapped object. Entries with no match are never mapped, so toggling ignores them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using UnityEngine;

namespace TS_Shrinkwrap
{
    public class ShrinkwrapInternals
    {
        [XmlAttribute("Root")]
        public string RootName;
        [XmlElement("InternalObject")]
        public List<ShrinkwrapInternalObject> ArrayOfInternalObject;

        // maps the ShrinkwrapInternalObject (from XML file) to the GameObject in the scene with matching name and parent
        private Dictionary<ShrinkwrapInternalObject, GameObject> DictionaryOfInternals = new Dictionary<ShrinkwrapInternalObject, GameObject>();

        /// <summary>
        /// ShrinkwrapInternalObject does not override equality, so dictionary keys are the
        /// deserialized instances themselves. Two entries with identical names are separate keys
        /// and may map to the same GameObject.
        /// </summary>
        public void InitializeReferences()
        {
            var Root = GameObject.Find(RootName);
            // Holds the root and all its descendants at every depth.
            var childGOs = GetChildGOs(Root.transform);

            // find internals from child gameObjects
            foreach (var internalToConsider in ArrayOfInternalObject)
            {
                string nameToFind = internalToConsider.Name;

                // not already found
                if (!DictionaryOfInternals.ContainsKey(internalToConsider))
                {
                    foreach (var childTransform in childGOs)
                    {
                        // found, add to dictionary
                        if (childTransform.name == internalToConsider.Name && childTransform.transform.parent.name == internalToConsider.Parent)
                        {
                            // Only the first match in GetChildGOs order is kept.
                            DictionaryOfInternals.Add(internalToConsider, childTransform);
                            break;
                        }
                    }
                }
            }
        }

        public void ToggleInternalObjectsVisibility(bool visibility)
        {
            foreach (var KVP in DictionaryOfInternals)
            {
                KVP.Value.SetActive(visibility);
            }
        }

        /// <summary>
        /// Depth-first, post-order: each child's subtree comes before its parent, and the root
        /// comes last. For root R with child A, whose child is B, the list is B, A, R.
        /// </summary>
        private List<GameObject> GetChildGOs(Transform parent)
        {
            List<GameObject> transformList = new List<GameObject>();

            for (int i = 0; i < parent.childCount; i++)
            {
                Transform child = parent.GetChild(i);
                transformList.AddRange(GetChildGOs(child));
            }

            transformList.Add(parent.gameObject);
            return transformList;
        }
    }
}
