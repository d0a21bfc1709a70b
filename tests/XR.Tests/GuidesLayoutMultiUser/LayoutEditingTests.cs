using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.ProductionLayout;
using XR.Tests.Tools;
using XR.Utility;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>
    /// A production layout opened on the Pump model, edited through the layout behaviour's handlers (a component
    /// added from the web service's library, a placed one moved and locked), then saved back to the web service, which
    /// lists it on the model (stubs/WebService on a data folder).
    /// </summary>
    public class LayoutEditingTests : SceneTest
    {
        public LayoutEditingTests(ITestOutputHelper output) : base(output) { }

        static readonly DateTime Modified = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        PlayerRig _rig;
        LoadedModel _model;
        LayoutBehaviour _layout;
        CADFile _pump, _press, _fan;

        /// <summary>
        /// The web service holds the Pump model and a library of a Press and a Fan. The Pump's layout "Line 3" is
        /// opened from the cache, holding the Press at (1, 0, 2); the library is the one the layout's component list
        /// pages from the web service (its categories, then each one's components).
        /// </summary>
        void OpenLayout()
        {
            UseWebService(ServeDataFolder(folder =>
            {
                WritePumpModel(folder, "models/Pump.glb", Modified);
                WritePumpModel(folder, "library/Presses/Press.glb", Modified);
                WritePumpModel(folder, "library/Fans/Fan.glb", Modified);
            }).Url);
            _pump = ListedModels().Single(m => m.Name == "Pump.glb");
            var (categories, _) = Await(WebClientManager.Instance.GetLibraryComponentCategoriesAsync());
            var library = categories.SelectMany(c => ListingPage(new ListingPageQueryLibraryComponents(EDataViewMode.Libraries, 0, 30, SortType.NameAsc, false, "", null, null, c.Name))).ToArray();
            _press = library.Single(c => c.Name == "Press.glb");
            _fan = library.Single(c => c.Name == "Fan.glb");
            var layout = new Layout
            {
                name = "Line 3",
                Components = new[]
                {
                    new LayoutComponent { Name = "Press", GUID = _press.Id, InstanceID = 1, Type = ComponentType.Movable,
                        Position = "1 0 2", Orientation = Vector3.zero.ToMatrix(), Station = "", Status = ComponentStatus.Unchanged }
                }
            };
            (_rig, _model, _layout) = OpenLayoutScene(_pump, library,
                (new Experience(Guid.NewGuid(), "Line 3", "FactoryLayout", Modified, "Line 3.exp"), new SaveLayout().SaveToZipBytes(layout)));
            // Of its Start, the edits need the manipulation manager it keeps.
            SetField(_layout, "_manipulationManager", AddWired<ManipulationManager>(("_manipulationHandler", AddWired<Solrelia.ModelManipulation.ManipulationHandler>())));
            AddWired<ProductionLayoutManager>();
            Assert.True(RunUntil(() => ProductionLayoutManager.Instance.HasLayoutLoaded));
        }

        [Fact]
        public void AnEditedLayout_SavedBack_HoldsTheAddedComponentAndTheMovedLockedOne()
        {
            OpenLayout();
            var press = ComponentManager.Instance.GetComponentForInstance(1);
            Assert.Equal(new Vector3(1, 0, 2), press.transform.position);

            // A Fan added from the library, the Press moved and turned, then locked.
            Assert.True(Await(_layout.ComponentAdd(2, _fan.Id, true, new List<Guid>())));
            Assert.True(RunUntil(() => ComponentManager.Instance.GetComponentForInstance(2) != null));
            _layout.ComponentTransform(1, new Vector3(3, 0, -1), new Vector3(0, 90, 0), false);
            _layout.ComponentLock(1);

            // Save (the layout menu's save): the layout overwrites the opened one on the web service, which lists it
            // on the Pump model; the cache downloads it from there.
            var opened = ExperienceData.Experience.Id;
            _layout.SaveLayout();
            Assert.True(RunUntil(() => ExperienceData.Experience.Id != opened));

            var listed = Await(WebClientManager.Instance.GetCADFileAsync(_pump.Id, false)).cad.Experiences.Single();
            Assert.Equal(("Line 3", EExperienceType.Layout, ExperienceData.Experience.Id), (listed.Name, listed.ExperienceType, listed.Id));
            string file = Await(XR.General.Managers.Get<FileCacheManager>().RequestExperienceAsync(_pump.Id, listed.File, listed.Id, listed.ModifiedDate));
            var reader = new LoadProductionLayoutFile();
            Assert.True(reader.LoadFromZip(file, out var error), error);
            var saved = reader.ProductionLayout.Components;
            Assert.Equal(2, saved.Length);
            var movedPress = saved.Single(c => c.GUID == _press.Id);
            Assert.Equal(ComponentType.Locked, movedPress.Type);
            Assert.Equal(ComponentStatus.Moved, movedPress.Status);
            Assert.Equal(new Vector3(3, 0, -1), movedPress.Position.ToVector3());
            Assert.Equal(new[] { 0f, 0, 1, 0, 1, 0, -1, 0, 0 }, movedPress.Orientation.Split(',').Select(float.Parse)); // turned 90 degrees about y
            var fan = saved.Single(c => c.GUID == _fan.Id);
            Assert.Equal(ComponentStatus.New, fan.Status);
            Assert.Equal(ComponentType.Movable, fan.Type);
            Assert.Equal(ComponentManager.Instance.GetComponentForInstance(2).transform.position, fan.Position.ToVector3());
        }

        [Fact]
        public void ALockUndoneInComponentModeBeforeAnyPartIsPicked_UnlocksThePart()
        {
            OpenLayout();
            var press = ComponentManager.Instance.GetComponentForInstance(1);

            // The Press locked as the lock tool does it, then the manipulation box put in component mode.
            XR.UndoRedo.UndoManager.Instance.Add(new XR.UndoRedo.LockAction(1));
            _layout.ComponentLock(1);
            Assert.Equal(ComponentType.Locked, ComponentManager.Instance.GetLayoutData(press.gameObject).Type);
            GetField<ManipulationManager>(_layout, "_manipulationManager").ChangeManipulationBoxMode(ManipulationManager.ManipulationBoxMode.ComponentManipulation);
            FrameLoop.Step();

            Await(XR.UndoRedo.UndoManager.Instance.UndoAsync());
            Assert.Equal(ComponentType.Movable, ComponentManager.Instance.GetLayoutData(press.gameObject).Type);
        }

        [Fact]
        public void AComponentRemovedThroughTheComponentManager_LeavesTheNavigationMesh()
        {
            OpenLayout();
            // The scene's load manager moves a loaded component from the hidden layer to the CADModel layer.
            var loader = (XR.CADLoad.BaseLoadManager)XR.CADLoad.BaseLoadManager.Instance;
            SetField(loader, "_hiddenLayer", LayerMask.NameToLayer("Hidden"));
            SetField(loader, "_modelLayer", LayerMask.NameToLayer("CADModel"));
            Assert.True(Await(_layout.ComponentAdd(2, _fan.Id, true, new List<Guid>())));
            Assert.True(RunUntil(() => ComponentManager.Instance.GetComponentForInstance(2) != null));
            var fan = ComponentManager.Instance.GetComponentForInstance(2);
            var navigationRoots = GetField<System.Collections.IDictionary>(NavigationManager.Instance, "_navRoots");
            Assert.True(navigationRoots.Contains(fan.transform));

            // A guide's object deleted in author mode removes its component so.
            Await(ComponentManager.Instance.RemoveAsync(2, fan.gameObject));
            Assert.False(navigationRoots.Contains(fan.transform));
        }
    }
}
