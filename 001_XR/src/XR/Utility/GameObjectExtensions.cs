using System.Collections.Generic;
using UnityEngine;

namespace XR.Utility
{
    public static class GameObjectExtensions
    {
        /// <summary>
        /// Returns the components of type T found on the direct children only, without recursing further
        /// </summary>
        public static T[] GetComponentsInDirectChildren<T>(this GameObject gameObject) where T : Component
        {
            // Only one T per direct child is taken. The object itself and grandchildren are never
            // inspected.
            List<T> components = new List<T>();

            for (int i = 0; i < gameObject.transform.childCount; i++)
            {
                if (gameObject.transform.GetChild(i).TryGetComponent(out T t))
                {
                    components.Add(t);
                }
            }

            return components.ToArray();
        }

        /// <summary>
        /// Recursively applies a layer to all child objects, with the option to exclude specific transforms
        /// </summary>
        public static void SetLayerRecursively(this GameObject gameObject, LayerMask layer, List<Transform> transformsToExclude = null)
        {

            if (transformsToExclude == null)
            {
                transformsToExclude = new List<Transform>();
            }

            // GetComponentsInChildren includes the root and skips inactive descendants, so
            // inactive objects keep their layer. Excluding a transform does not exclude its
            // children.
            Transform[] transforms = gameObject.GetComponentsInChildren<Transform>();
            foreach (var transform in transforms)
            {
                if (transformsToExclude.Contains(transform))
                {
                    continue;
                }

                // LayerMask converts to int implicitly, so `layer` must hold a layer index from 0
                // to 31, not a bit mask.
                transform.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Calls 'GetComponentsInChildren' of type T, restricting results to a single layer. This method has performance
        /// issues and should only be used where it does not impact play performance.
        /// </summary>
        public static T[] GetComponentsInChildrenOnLayer<T>(this GameObject gameObject, string layerName) where T : Component
        {
            List<T> componentsOnLayer = new List<T>();
            // Inactive children are skipped here too. NameToLayer returns -1 for an unknown name,
            // so nothing matches then.
            var components = gameObject.GetComponentsInChildren<T>();
            foreach( T component in components)
            {
                if( component.gameObject.layer == LayerMask.NameToLayer( layerName ))
                {
                    componentsOnLayer.Add( component );
                }
            }
            return componentsOnLayer.ToArray();
        }

        /// <summary>
        /// Ensures all parents in the hierarchy are active, or else the game object will not be active. This method
        /// can be called from the ExecuteInEditMode state. Due to the nature of ExecuteInEditMode manipulation of the
        /// active state does not guarantee the ExecuteInEditMode object is itself active.
        /// </summary>
        public static void EnsureActive(this GameObject gameObject)
        {
            Transform activeCheck = gameObject.transform;
            // Walks upward, activating each inactive level, and stops at the first object already
            // active in the hierarchy, because everything above it is active too.
            while (activeCheck != null && !activeCheck.gameObject.activeInHierarchy)
            {
                if (!activeCheck.gameObject.activeSelf)
                {
                    activeCheck.gameObject.SetActive(true);
                }
                activeCheck = activeCheck.parent;
            }
        }

        /// <summary>
        /// Within a hierarchy, recursively deactivates parents until it cannot deactivate any more parents, due to an
        /// active game object being present in the hierarchy.
        ///
        /// Can be called from the ExecuteInEditMode state. Due to the nature of ExecuteInEditMode
        /// manipulation of the active state does not guarantee the ExecuteInEditMode object is itself active.
        /// </summary>
        public static void DeactivateParentHierarchy(this GameObject gameObject)
        {
            gameObject.SetActive(false);

            Transform activeCheck = gameObject.transform.parent;
            while (activeCheck != null)
            {
                // Enumerating a Transform yields its direct children. The starting object was just
                // deactivated, so only a still-active sibling stops the climb, leaving that parent
                // and everything above it active.
                foreach (Transform sibling in activeCheck)
                {
                    if (sibling.gameObject.activeSelf)
                    {
                        return;
                    }
                }

                activeCheck.gameObject.SetActive(false);
                activeCheck = activeCheck.parent;
            }
        }

        public static T AddComponentIfMissing<T>(this GameObject go) where T : Component
        {
            // Returns an existing component unchanged, so repeated calls never add a second T.
            T comp = go.GetComponent<T>();

            if (comp == null)
            {
                comp = go.AddComponent<T>();
            }

            return comp;
        }
    }
}
