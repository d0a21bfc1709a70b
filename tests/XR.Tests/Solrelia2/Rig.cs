using Solrelia.MixedReality;
using Solrelia.OpenXR;
using UnityEngine;

namespace XR.Tests.Solrelia2
{
    /// <summary>
    /// The parts of the VR start scene that the tested jobs lean on, made as the scene holds them: the gesture
    /// manager with a handler for each hand, and the navigation behaviour (no headset: nothing moves it here).
    /// </summary>
    static class Rig
    {
        static T Field<T>(object target, string name, T value)
        {
            for (var t = target.GetType(); t != null; t = t.BaseType)
            {
                var f = t.GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly);
                if (f != null) { f.SetValue(target, value); return value; }
            }
            throw new System.MissingFieldException(target.GetType().Name, name);
        }

        public static GestureManager Gestures()
        {
            var managerObject = new GameObject("GestureManager");
            managerObject.SetActive(false);
            var manager = managerObject.AddComponent<GestureManager>();
            foreach (var hand in new[] { "_primaryControllerGestureHandler", "_secondaryControllerGestureHandler" })
            {
                var handObject = new GameObject(hand);
                handObject.transform.SetParent(managerObject.transform);
                var handler = handObject.AddComponent<GestureHandler>();
                Field(handler, "_gestureManager", manager);
                Field(manager, hand, handler);
            }
            managerObject.SetActive(true);
            return manager;
        }

        public static NavigationBehaviour Navigation()
        {
            var gestures = GestureManager.Instance != null ? GestureManager.Instance : Gestures();
            var mixedRealityObject = new GameObject("MixedRealityManager");
            var mixedReality = mixedRealityObject.AddComponent<MixedRealityManager>();

            var navigationObject = new GameObject("NavigationBehaviour");
            navigationObject.SetActive(false);
            var navigation = navigationObject.AddComponent<NavigationBehaviour>();
            Field(navigation, "_gestureManager", gestures);
            Field(navigation, "_mixedRealityManager", mixedReality);
            Field(navigation, "_xrOrigin", new GameObject("XR Origin").transform);
            navigationObject.SetActive(true);
            return navigation;
        }
    }
}
