/*
 * Models one node of the PMI hierarchy as a graph where a node can have several parents, and keeps
 * each node's enabled flag, its On/Off/Mixed state and its GameObject's active state in step.
 * ParentPMIElementVisibilityChanged pushes a change down only. PMIElementVisibilityChanged pushes
 * it down and asks every parent to re-evaluate. ChildPMIElementVisibilityChanged is that
 * re-evaluation, which may climb further up. SetPMIElementRowRecursive walks the same child lists
 * to pair nodes with UI rows, and runtime members carry XmlIgnore so the XML serializer leaves
 * them out.
 */
using System.Collections.Generic;
using UnityEngine;
using System.Xml.Serialization;

namespace SELVOTIA
{
    /// <summary>
    /// An element of the PMI hierarchy, with parents, children and a visibility state
    /// </summary>

    public class PMIElement
    {
        /// <summary>
        /// Switched on and off together with PMIElementEnabled; it stays null for nodes set up
        /// without an object, such as type groups, which is why every SetActive call is
        /// null-guarded.
        /// </summary>
        [XmlIgnore] public GameObject PMIElementGO { get; private set; } = null;
        [XmlIgnore] public string PMIElementName { get; private set; }
        
        /// <summary>
        /// A list because one node can hang under several parents, e.g. a dimension under its type
        /// group and under each view that references it; both lists stay null until the first link
        /// is added.
        /// </summary>
        [XmlIgnore] public List<PMIElement> ParentElements { get; private set; }
        [XmlIgnore] public List<PMIElement> ChildElements { get; private set; }

        private PMIElementVisibilityState _elementVisibilityState = PMIElementVisibilityState.Off;
        /// <summary>
        /// PMIElementEnabled says whether this node itself is on, while ElementVisibilityState can
        /// also be Mixed when only some children are on, so an element can be enabled yet Mixed.
        /// </summary>
        [XmlIgnore] public bool PMIElementEnabled { get; private set; } = false;
        [XmlIgnore] public PMIElementVisibilityState ElementVisibilityState { get { return _elementVisibilityState; } private set { _elementVisibilityState = value; } }
        [XmlIgnore] public int PMIDepth { get; private set; } = 0;

        [XmlIgnore] public System.Action<bool> ElementRowVisibilityChanged;
        [XmlIgnore] public System.Action<PMIElementVisibilityState> ElementVisibilityStateChanged;

        /// <summary>
        /// Resets the node to disabled and Off, appends a given parent to the existing ones and
        /// keeps the current children when childElements is null, so calling it again on an already
        /// linked node keeps its links.
        /// </summary>
        public void SetPMIElementValues(string pmiElementName, GameObject pmiGameObject = null, List<PMIElement> childElements = null, PMIElement parentElement = null)
        {
            PMIElementName = pmiElementName;
            PMIElementGO = pmiGameObject;

            if (parentElement != null)
            {
                if (ParentElements == null)
                {
                    ParentElements = new List<PMIElement>();
                }
                ParentElements.Add(parentElement);
            }

            if (childElements != null)
            {
                ChildElements = childElements;
            } 

            PMIElementEnabled = false;
            ElementVisibilityState = PMIElementVisibilityState.Off;
        }

        /// <summary>
        /// Appends without a duplicate check, so linking the same parent twice makes it notified
        /// twice.
        /// </summary>
        public void SetParentElement(PMIElement parentElement)
        {
            if (ParentElements == null)
            {
                ParentElements = new List<PMIElement>();
            }
            ParentElements.Add(parentElement);
        }

        public void AddChildElement(PMIElement childElement)
        {
            if (ChildElements == null)
            {
                ChildElements = new List<PMIElement>();
            }
            ChildElements.Add(childElement);
        }

        /// <summary>
        /// Sets the visibility of this element and passes it down to all child elements
        /// </summary>
        public void ParentPMIElementVisibilityChanged(bool isOn)
        {
            PMIElementEnabled = isOn;

            if (PMIElementEnabled)
            {
                VisibilityStateChanged(PMIElementVisibilityState.On);
            }
            else
            {
                VisibilityStateChanged(PMIElementVisibilityState.Off);
            }

            if (PMIElementGO != null)
            {
                PMIElementGO.SetActive(PMIElementEnabled);
            }

            // Only children are told; unlike PMIElementVisibilityChanged, parents are not asked to
            // re-evaluate.
            if (ChildElements != null && ChildElements.Count > 0)
            {
                for (int i = 0; i < ChildElements.Count; ++i)
                {
                    ChildElements[i].ParentPMIElementVisibilityChanged(isOn);
                }
            }
        }

        /// <summary>
        /// Sets this node, lets each parent re-evaluate, then repeats the call on each child, which
        /// notifies its parents again. Example: turning off a group whose two dimensions are on
        /// makes it Off, then Mixed after the first dimension goes off, then Off after the second,
        /// which notifies the group's parents once more.
        /// </summary>
        public void PMIElementVisibilityChanged(bool isOn)
        {
            PMIElementEnabled = isOn;

            if (PMIElementEnabled)
            {
                VisibilityStateChanged(PMIElementVisibilityState.On);
            }
            else
            {
                VisibilityStateChanged(PMIElementVisibilityState.Off);
            }

            if (PMIElementGO != null)
            {
                PMIElementGO.SetActive(PMIElementEnabled);
            }

            if (ParentElements != null)
            {
                for (int i = 0; i < ParentElements.Count; ++i)
                {
                    ParentElements[i].ChildPMIElementVisibilityChanged(isOn);
                }
            }

            if (ChildElements != null && ChildElements.Count > 0)
            {
                for (int i = 0; i < ChildElements.Count; ++i)
                {
                    ChildElements[i].PMIElementVisibilityChanged(isOn);
                }
            }
        }

        public void ChildPMIElementVisibilityChanged(bool isOn)
        {
            // With no children both flags stay true, so a leaf counts as all on and all off at
            // once.
            bool childrenOn = true;
            bool childrenOff = true;

            if (ChildElements != null && ChildElements.Count > 0)
            {
                for (int i = 0; i < ChildElements.Count; ++i)
                {
                    if (ChildElements[i].PMIElementEnabled)
                    {
                        childrenOff = false;
                    }
                    else
                    {
                        childrenOn = false;
                    }
                }
            }

            if (isOn)
            {
                // Climbs further only when this node flips from disabled to enabled and has
                // parents; an already enabled node just re-asserts its object, so the climb stops
                // at the first enabled ancestor.
                if (!PMIElementEnabled && ParentElements != null)
                {
                    PMIElementEnabled = true;
                    if (PMIElementGO != null)
                    {
                        PMIElementGO.SetActive(PMIElementEnabled);
                    }
                    for (int i = 0; i < ParentElements.Count; ++i)
                    {
                        ParentElements[i].ChildPMIElementVisibilityChanged(PMIElementEnabled);
                    }
                }
                else
                {
                    PMIElementEnabled = true;
                    if (PMIElementGO != null)
                    {
                        PMIElementGO.SetActive(PMIElementEnabled);
                    }
                }

                // Example: one of three children switches on under an all-off parent; the parent
                // becomes enabled but Mixed, as two children are still off.
                if (childrenOn)
                {
                    VisibilityStateChanged(PMIElementVisibilityState.On);
                }
                else
                {
                    VisibilityStateChanged(PMIElementVisibilityState.Mixed);
                }
            }
            else
            {
                // The node turns off and passes Off upward only once every child is off; while any
                // child is on it keeps its enabled flag and reports Mixed.
                if (childrenOff)
                {
                    PMIElementEnabled = false;
                    if (PMIElementGO != null)
                    {
                        PMIElementGO.SetActive(PMIElementEnabled);
                    }
                    VisibilityStateChanged(PMIElementVisibilityState.Off);
                    if (ParentElements != null)
                    {
                        for (int i = 0; i < ParentElements.Count; ++i)
                        {
                            ParentElements[i].ChildPMIElementVisibilityChanged(PMIElementEnabled);
                        }
                    }
                }
                else
                {
                    VisibilityStateChanged(PMIElementVisibilityState.Mixed);
                }
            }
        }

        public void SetPMIElementDepth(int pmiDepth)
        {
            PMIDepth = pmiDepth;
        }

        /// <summary>
        /// Assigns rows in depth-first pre-order from index and returns the last index used, so the
        /// next sibling starts one past it. Example: a root with children A (child A1) and B maps
        /// root 0, A 1, A1 2, B 3 and returns 3. A node reachable through several parents takes a
        /// row per path.
        /// </summary>
        public virtual int SetPMIElementRowRecursive(int index, List<PMIElementRow> pmiElementRows, PMIElementRow parentElementRow = null)
        {
            PMIElementRow newPMIElementRow = pmiElementRows[index];
            newPMIElementRow.LinkElementRow(this, false);
            if (parentElementRow != null)
            {
                parentElementRow.AddChildElementRow(pmiElementRows[index]);
            }
            if (ChildElements != null && ChildElements.Count > 0)
            {
                for (int i = 0; i < ChildElements.Count; ++i)
                {
                    index = ChildElements[i].SetPMIElementRowRecursive(++index, pmiElementRows, newPMIElementRow);
                }
            }
            return index;
        }

        public enum PMIElementVisibilityState
        {
            On,
            Off,
            Mixed
        }

        /// <summary>
        /// Raises ElementVisibilityStateChanged on every call, even when the state is unchanged.
        /// </summary>
        private void VisibilityStateChanged(PMIElementVisibilityState newVisibilityState)
        {
            ElementVisibilityState = newVisibilityState;
            ElementVisibilityStateChanged?.Invoke(ElementVisibilityState);
        }

        /// <summary>
        /// Used to allow the class to "sanitize" its members during file load - i.e. Remove invalid hierarchal grouping 
        /// Should return true to allow for early exit of function if required
        /// </summary>
        public virtual bool SanitizeElement()
        {
            // Base elements have nothing to sanitize and return false.
            return false;
        }
    }
}
