/*
 * Tracks components by group index and gives each group a colour-coded indicator.
 * SetUpGroupedComponent attaches a GroupedComponent with its indicator, material and destroy
 * callback, then registers it in the index-to-list dictionary that every query reads.
 * GroupingComponent is the entry point that adds, moves or removes one component instance by id,
 * with -1 meaning no group. Low indices take colours from the predefined array and higher ones a
 * cached random colour, so a group keeps its colour. Visibility is held as one global flag that
 * per-group changes cannot override while it is on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Random = UnityEngine.Random;

namespace XR.ProductionLayout
{
    public class GroupingManager : MonoBehaviour
    {
        /// <summary>
        /// Prefab instantiated as a child of each grouped component's object to show its group.
        /// </summary>
        [SerializeField]
        private GameObject _groupingIndicator;

        /// <summary>
        /// Template material; GetMaterial copies it so each component gets its own colour without
        /// changing the template.
        /// </summary>
        [SerializeField]
        private Material _groupingIndicatorMaterial;

        /// <summary>
        /// Entry i colours group i; groups past the end of this array get random colours instead.
        /// </summary>
        [SerializeField]
        private Color[] _preDefinedColours;

        /// <summary>
        /// Set by the first Awake only; later instances leave it untouched.
        /// </summary>
        public static GroupingManager Instance;

        /// <summary>
        /// The dictionaries of the grouped components
        /// </summary>
        private readonly Dictionary<int, List<GroupedComponent>> _groupedComponentCollections =
            new Dictionary<int, List<GroupedComponent>>();

        /// <summary>
        /// Random colours cached per group index, so every component in a group beyond the
        /// predefined range shares one colour across calls.
        /// </summary>
        private readonly Dictionary<int, Color> _randomlyGeneratedColours = new Dictionary<int, Color>();

        /// <summary>
        /// Global indicator flag, applied to newly set up components and blocking per-group
        /// visibility changes while true.
        /// </summary>
        private bool _allIndicatorsVisible;

        public bool GroupingIndicatorsVisible => _allIndicatorsVisible;

        /// <summary>
        /// Creates the list for a new index on first use, so groups appear lazily; duplicates are
        /// not checked, so adding the same component twice lists it twice.
        /// </summary>
        public void AddToCollection(GroupedComponent groupedComponent)
        {
            int index = groupedComponent.GroupedIndex;
            if(!_groupedComponentCollections.ContainsKey(index))
            {
                _groupedComponentCollections.Add(index, new List<GroupedComponent>());
            }

            _groupedComponentCollections[index].Add(groupedComponent);
        }

        /// <summary>
        /// Also wired as each component's destroy callback, hence the null check. Expects the
        /// component's GroupedIndex to be a key already, which holds when it was registered through
        /// AddToCollection.
        /// </summary>
        public void RemoveFromCollection(GroupedComponent groupedComponent)
        {
            if(groupedComponent == null)
            {
                // Probably just destroyed object
                return;
            }

            int index = groupedComponent.GroupedIndex;
            if(_groupedComponentCollections[index].Contains(groupedComponent))
            {
                _groupedComponentCollections[index].Remove(groupedComponent);
            }
        }

        /// <summary>
        /// Returns the live dictionary, not a copy, so callers see and can change the manager's own
        /// lists, hidden members included.
        /// </summary>
        public Dictionary<int, List<GroupedComponent>> GetAllGroupedCollections()
        {
            return _groupedComponentCollections;
        }

        /// <summary>
        /// Returns null for an unknown index but an empty list for a known group whose members are
        /// all hidden; callers must handle both.
        /// </summary>
        public List<GroupedComponent> GetGroupedCollection(int index)
        {
            List<GroupedComponent> groupedComponents = new List<GroupedComponent>();
            if(_groupedComponentCollections.ContainsKey(index))
            {
                for(int i = 0; i < _groupedComponentCollections[index].Count; i++)
                {
                    // Only add currently visible components
                    if(_groupedComponentCollections[index][i].IsGroupedComponentVisible)
                    {
                        groupedComponents.Add(_groupedComponentCollections[index][i]);
                    }
                }
                
                return groupedComponents;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Unlike GetGroupedCollection, an unknown index yields an empty list rather than null.
        /// </summary>
        public List<ComponentInstance> GetGroupedComponentCollection(int index)
        {
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();
            if(_groupedComponentCollections.ContainsKey(index))
            {
                for(int i = 0; i < _groupedComponentCollections[index].Count; i++)
                {
                    // Only add currently visible components
                    if(_groupedComponentCollections[index][i].IsGroupedComponentVisible)
                    {
                        componentInstances.Add(_groupedComponentCollections[index][i].ComponentInstance);
                    }
                }
            }
            
            return componentInstances;
        }

        /// <summary>
        /// Counts hidden members too, so it can exceed the size of the visible-only lists above;
        /// the index must already be a key.
        /// </summary>
        public int GetGroupedCollectionCount(int index)
        {
            return _groupedComponentCollections[index].Count;
        }

        /// <summary>
        /// Removal must run before GroupedIndex changes, since RemoveFromCollection finds the list
        /// by the current index; swapping these would leave the component in its old group as well
        /// as adding it to the new one.
        /// </summary>
        public void ChangeGroupedCollection(GroupedComponent groupedComponent, int newIndex)
        {
            RemoveFromCollection(groupedComponent);
            groupedComponent.GroupedIndex = newIndex;
            groupedComponent.SetRendererMaterial(GetMaterial(newIndex));
            AddToCollection(groupedComponent);
        }

        /// <summary>
        /// Gets the next free group index from grouped component collections
        /// Either an empty grouped collection or just finds next free index
        /// </summary>
        public int GetNextGroupIndex()
        {
            // Prefers reusing an emptied group, taking the first empty list met while enumerating
            // the dictionary.
            int availableIndex = 0;
            foreach(KeyValuePair<int, List<GroupedComponent>> componentCollection in _groupedComponentCollections)
            {
                // Found an empty grouped collection
                if(componentCollection.Value.Count == 0)
                {
                    return componentCollection.Key;
                }
                // Collection has a group, so move onto next one
                else
                {
                    availableIndex++;
                }
            }

            // No empty group exists, so count up from zero to the lowest unused key: with keys 0
            // and 2 both holding members the result is 1, and with keys 0 and 1 holding members it
            // is 2.
            availableIndex = 0;
            while(_groupedComponentCollections.ContainsKey(availableIndex))
            {
                availableIndex++;
            }

            return availableIndex;
        }

        /// <summary>
        /// With no material passed, a new copy of the template is coloured and returned; otherwise
        /// the given material is recoloured in place and returned. Example with four predefined
        /// colours: index 3 takes _preDefinedColours[3], while index 4 gets a random hue at full
        /// saturation and value, stored so later calls for 4 give the same colour.
        /// </summary>
        public Material GetMaterial(int index, Material currentMaterial = null)
        {
            if(currentMaterial == null)
            {
                Material indicatorMaterial = Instantiate(_groupingIndicatorMaterial);
                if(index > _preDefinedColours.Length - 1)
                {
                    // Create a new random colour or load from history
                    if(_randomlyGeneratedColours.ContainsKey(index))
                    {
                        indicatorMaterial.color = _randomlyGeneratedColours[index];
                    }
                    else
                    {
                        Color randomColour = Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f);
                        // Keep the alpha so we can control the indicator visibility
                        float alpha = indicatorMaterial.color.a;
                        randomColour.a = alpha;
                        _randomlyGeneratedColours.Add(index, randomColour);
                        indicatorMaterial.color = randomColour;
                    }
                }
                else
                {
                    // The predefined entry replaces the whole colour, alpha included.
                    indicatorMaterial.color = _preDefinedColours[index];
                }
                
                return indicatorMaterial;
            }
            else
            {
                // Add random generated colour if needed
                if(index > _preDefinedColours.Length - 1)
                {
                    // A newly generated random colour takes this material's alpha; a cached one
                    // keeps the alpha it was created with.
                    float alpha = currentMaterial.color.a;
                    Color randomColour;
                    if(!_randomlyGeneratedColours.TryGetValue(index, out randomColour))
                    {
                        randomColour = Random.ColorHSV(0f, 1f, 1f, 1f, 1f, 1f);
                        randomColour.a = alpha;
                        _randomlyGeneratedColours.Add(index, randomColour);
                    }
                    currentMaterial.color = randomColour;
                }
                else
                {
                    currentMaterial.color = _preDefinedColours[index];
                }
                
                return currentMaterial;
            }
        }

        /// <summary>
        /// Order matters: the indicator must exist before its visibility and material are set, and
        /// the destroy callback lets a destroyed component drop out of its list. The
        /// ComponentInstance is read from the same GameObject that received the GroupedComponent.
        /// </summary>
        public void SetUpGroupedComponent(int index, GameObject component, Vector3 componentBounds)
        {
            GroupedComponent groupedComponent = component.AddComponent<GroupedComponent>();
            GameObject indicator = Instantiate(_groupingIndicator, component.transform);
            groupedComponent.SetGroupingIndicator(indicator);
            groupedComponent.SetGroupingIndicatorVisibility(_allIndicatorsVisible);
            groupedComponent.SetRendererMaterial(GetMaterial(index));
            groupedComponent.SetOnDestroyAction(RemoveFromCollection);
            groupedComponent.GroupedIndex = index;
            groupedComponent.SetDimensions(componentBounds);
            groupedComponent.ComponentInstance = groupedComponent.GetComponent<ComponentInstance>();
            
            AddToCollection(groupedComponent);
        }

        /// <summary>
        /// Applies a group change for one component instance id: -1 removes the component from its
        /// group, any other index moves an existing GroupedComponent or sets up a new one, and
        /// unknown ids are ignored. The third argument is unused; the instance's own Bounds are
        /// passed on instead.
        /// </summary>
        public void GroupingComponent(int componentInstance, int groupIndex, Vector3 _)
        {
            ComponentInstance instance =
                ComponentManager.Instance.GetComponentForInstance(componentInstance);
            if(instance != null)
            {
                GroupedComponent child = instance.GetComponent<GroupedComponent>();
                if(child)
                {
                    if(groupIndex != -1)
                    {
                        // Move to new group
                        ChangeGroupedCollection(child, groupIndex);
                    }
                    else
                    {
                        // Remove from the group
                        RemoveFromCollection(child);
                        // Destroy takes effect at the end of the frame; the component is already
                        // out of its list, so any later RemoveFromCollection call for it fails the
                        // Contains check and does nothing.
                        UnityEngine.Object.Destroy(child);
                    }
                }
                else
                {
                    // Add to group if it's not already in one and not default group
                    if(groupIndex != -1)
                    {
                        SetUpGroupedComponent(groupIndex, instance.gameObject, instance.Bounds);
                    }
                }
            }
        }

        /// <summary>
        /// Uses each instance's WorldCentreCMSpace and converts only the final centre through the
        /// ComponentManager transform; the size is not transformed. An empty list gives zero-size
        /// bounds at the transformed origin.
        /// </summary>
        public Bounds CalculateCollectiveBounds(List<ComponentInstance> componentInstances)
        {
            Bounds collectiveBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool isInit = false;
            foreach(ComponentInstance componentInstance in componentInstances)
            {
                // The first instance seeds the bounds, so the zero-size starting value at the
                // origin is never encapsulated into the result.
                if(!isInit)
                {
                    isInit = true;
                    collectiveBounds = new Bounds(componentInstance.WorldCentreCMSpace,
                        componentInstance.GetWorldBounds());
                }
                else
                {
                    Bounds newComponentBounds = new Bounds(componentInstance.WorldCentreCMSpace,
                        componentInstance.GetWorldBounds());
                    collectiveBounds.Encapsulate(newComponentBounds);
                }
            }

            return new Bounds(
                ComponentManager.Instance.transform.TransformPoint(collectiveBounds.center),
                collectiveBounds.size);
        }

        /// <summary>
        /// Unlike the list overload, it uses WorldCentre, returns the bounds untransformed and
        /// counts only visible members. A group with no visible members gives zero-size bounds at
        /// the origin; the index must already be a key.
        /// </summary>
        public Bounds CalculateCollectiveBounds(int groupIndex)
        {
            Bounds collectiveBounds = new Bounds(Vector3.zero, Vector3.zero);
            bool isInit = false;
            List<ComponentInstance> componentInstances = new List<ComponentInstance>();

            foreach(GroupedComponent component in _groupedComponentCollections[groupIndex])
            {
                if(component.IsGroupedComponentVisible)
                {
                    componentInstances.Add(component.GetComponent<ComponentInstance>());
                }
            }

            foreach(ComponentInstance componentInstance in componentInstances)
            {
                if(!isInit)
                {
                    isInit = true;
                    collectiveBounds = new Bounds(componentInstance.WorldCentre,
                        componentInstance.GetWorldBounds());
                }
                else
                {
                    Bounds newComponentBounds = new Bounds(componentInstance.WorldCentre,
                        componentInstance.GetWorldBounds());
                    collectiveBounds.Encapsulate(newComponentBounds);
                }
            }

            return collectiveBounds;
        }

        /// <summary>
        /// Stores the flag before applying it so components set up later start in the same state;
        /// hidden members are updated as well.
        /// </summary>
        public void SetGroupingVisibility(bool visibility)
        {
            _allIndicatorsVisible = visibility;
            foreach(KeyValuePair<int, List<GroupedComponent>> collection in _groupedComponentCollections)
            {
                foreach(GroupedComponent component in collection.Value)
                {
                    SetGroupedComponentVisibility(component, _allIndicatorsVisible);
                }
            }
        }

        /// <summary>
        /// Skipped entirely while the global flag is on, so a single group cannot hide its
        /// indicators then; otherwise the index must already be a key.
        /// </summary>
        public void SetGroupingVisibility(int groupIndex, bool visibility)
        {
            // Don't allow local visibility change to override global change
            if(_allIndicatorsVisible)
            {
                return;
            }
            
            foreach(GroupedComponent component in _groupedComponentCollections[groupIndex])
            {
                SetGroupedComponentVisibility(component, visibility);
            }
        }

        private void SetGroupedComponentVisibility(GroupedComponent groupedComponent, bool visibility)
        {
            groupedComponent.SetGroupingIndicatorVisibility(visibility);
        }

        private void Awake()
        {
            if(Instance == null)
            {
                Instance = this;
            }
        }
    }
}
