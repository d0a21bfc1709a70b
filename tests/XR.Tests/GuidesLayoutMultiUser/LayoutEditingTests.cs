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
    /// J6: a production layout opened on the Pump model, edited through the layout behaviour's handlers (a component
    /// added from the library, a placed one moved and locked), then saved back to the web service as layout.exp.
    /// </summary>
    public class LayoutEditingTests : SceneTest
    {
        public LayoutEditingTests(ITestOutputHelper output) : base(output) { }

        static readonly DateTime Modified = new DateTime(2024, 5, 1, 8, 0, 0, DateTimeKind.Utc);
        FakeWebService _web;
        PlayerRig _rig;
        LoadedModel _model;
        LayoutBehaviour _layout;
        CADFile _press, _fan;

        /// <summary>A library component (the Pump file's geometry), downloaded to the cache as the model list left it.</summary>
        CADFile Component(string name)
        {
            var file = new CADFile(Guid.NewGuid(), name, Modified, 0, null);
            string path = Path.Combine(XR.General.Managers.Get<FileCacheManager>().CachePath, file.Id.ToString());
            File.Copy(ToolsScene.WritePumpGlb(Directory.CreateDirectory(Path.Combine(DataPath, name)).FullName), path);
            File.SetLastWriteTimeUtc(path, Modified);
            return file;
        }

        /// <summary>The Pump model's layout "Line 3" opened from the cache, holding the Press at (1, 0, 2).</summary>
        void OpenLayout()
        {
            _web = StartWebService();
            _web.On("GET", "ClientApp/VR/Preferences", r => FakeWebService.Response.Text("<ArrayOfPreference/>"));
            _press = Component("Press");
            _fan = Component("Fan");
            var layout = new Layout
            {
                name = "Line 3",
                Components = new[]
                {
                    new LayoutComponent { Name = "Press", GUID = _press.Id, InstanceID = 1, Type = ComponentType.Movable,
                        Position = "1 0 2", Orientation = Vector3.zero.ToMatrix(), Station = "", Status = ComponentStatus.Unchanged }
                }
            };
            (_rig, _model, _layout) = OpenLayoutScene(new[] { _press, _fan },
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

            // Save (the layout menu's save): the layout overwrites the opened one on the service.
            var opened = ExperienceData.Experience.Id;
            var savedId = Guid.NewGuid();
            _web.On("POST", "Experiences", r => FakeWebService.Response.Text("{\"files\":[{\"id\":\"" + savedId + "\"}]}"));
            _layout.SaveLayout();
            Assert.True(RunUntil(() => ExperienceData.Experience.Id == savedId));

            var upload = Multipart.Read(_web.Requests.Single(r => r.Method == "POST" && r.Path == "Experiences"));
            Assert.Equal("FactoryLayout", upload["Type"].Text);
            Assert.Equal(_model.File.Id.ToString(), upload["Models"].Text);
            Assert.Equal("True", upload["Overwrite"].Text);
            Assert.Equal(opened.ToString(), upload["Id"].Text);
            Assert.Equal("Line 3", upload["Name"].Text);
            Assert.Equal("layout.exp", upload["file"].FileName);
            string file = Path.Combine(DataPath, "saved.exp");
            File.WriteAllBytes(file, upload["file"].Data);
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
    }
}
