using Solrelia.OpenXR;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// The parts of the ExperienceLayout scene that hold a layout's components: the component manager with its
    /// reset manager, the library manager, the assembly dictionary, the navigation mesh manager and the player's navigation (which it asks whether teleporting
    /// is on), and the components themselves, added to the manager as the layout loader adds them.
    /// </summary>
    public static class LayoutPieces
    {
        public static ComponentManager AddComponentManager(XRRig rig)
        {
            var layout = new GameObject("Layout");
            layout.transform.SetParent(rig.Root.transform, false);
            var navigation = layout.AddComponent<NavigationBehaviour>();
            XRRig.EngineTest_SetField(navigation, "_xrOrigin", rig.OriginObject.transform);
            XRRig.EngineTest_SetField(navigation, "_hmdTransform", rig.Head);
            XRRig.EngineTest_SetField(navigation, "_gestureManager", rig.Gestures);
            XRRig.EngineTest_SetField(navigation, "_mixedRealityManager", rig.MixedReality);
            layout.AddComponent<NavigationManager>();
            layout.AddComponent<LibraryManager>();
            layout.AddComponent<AssemblyDictionary>();
            var reset = layout.AddComponent<ResetComponentManager>();
            var components = ScenePieces.Add<ComponentManager>(layout, "Components");
            XRRig.EngineTest_SetField(components, "_resetManager", reset);
            XR.UndoRedo.UndoManager.Instance.Clear();
            return components;
        }

        /// <summary>
        /// A box-shaped part of the given size: its mesh container holds the part's mesh node (its bounds round its
        /// centre), it is added to the layout as a component with the given id and type, then placed.
        /// </summary>
        public static ComponentInstance AddPart(ComponentManager components, string name, Vector3 size, Vector3 position, int instanceId, ComponentType type = ComponentType.Movable)
        {
            var container = new GameObject(name);
            var mesh = ScenePieces.Child(container, name + " Mesh");
            var node = mesh.AddComponent<MeshNodeViewModel>();
            node.RendererBounds = new Bounds(Vector3.zero, size);
            node.MeshBounds = node.RendererBounds;
            var file = new CADFile { Name = name, Id = System.Guid.NewGuid() };
            components.Add(container, file, new LayoutComponent { Type = type }, instanceId, false);
            container.transform.position = position;
            return container.GetComponent<ComponentInstance>();
        }
    }
}
