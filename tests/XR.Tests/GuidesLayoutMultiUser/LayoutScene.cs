using System;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using Xunit;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.Tests.SolreliaFeatures;
using XR.Tests.Tools;
using XR.UndoRedo;

namespace XR.Tests.GuidesLayoutMultiUser
{
    public abstract partial class SceneTest
    {
        /// <summary>A model file (the Pump's geometry) at a path of the web service's data folder.</summary>
        protected static void WritePumpModel(string folder, string path, DateTime modified)
        {
            string file = Path.Combine(folder, path);
            File.Move(ToolsScene.WritePumpGlb(Directory.CreateDirectory(Path.GetDirectoryName(file)).FullName), file);
            File.SetLastWriteTimeUtc(file, modified);
        }

        /// <summary>A page of a listing (the models, a library category's components) as the program reads it from the web service.</summary>
        protected static CADFile[] ListingPage(BaseListingPageQuery query) =>
            Await(WebClientManager.Instance.DownloadSelectableDataPageAsync(query, CancellationToken.None)).Selectables.Cast<CADFile>().ToArray();

        /// <summary>The models the web service lists (the first page, by name).</summary>
        protected static CADFile[] ListedModels() => ListingPage(new ListingPageQuery(EDataViewMode.CADFiles, 0, 30, SortType.NameAsc, false, "", null, null));

        /// <summary>
        /// The Pump model loaded, then a layout scene opened around it as far as a layout's load reaches (the web
        /// service's preferences, which the caller serves, read first): the model's experiences put where the cache
        /// keeps them (the first is the layout opened), the CoreUI panels the load updates, the layout menu and the
        /// managers standing by, the library of the model and the given files, the component root, and the layout
        /// behaviour standing by with its undo. The caller wires the rest of the behaviour and adds the layout manager.
        /// </summary>
        protected (PlayerRig rig, LoadedModel model, LayoutBehaviour layout) OpenLayoutScene(CADFile[] library, params (Experience experience, byte[] package)[] experiences)
            => OpenLayoutScene(null, library, experiences);

        /// <summary>The same, the model being the one the web service lists (its id).</summary>
        protected (PlayerRig rig, LoadedModel model, LayoutBehaviour layout) OpenLayoutScene(CADFile listedModel, CADFile[] library, params (Experience experience, byte[] package)[] experiences)
        {
            PreferenceManager.Instance.BeginRefresh();
            Assert.True(RunUntil(() => !PreferenceManager.Instance.IsProcessing));
            // The transition clipping setting off (on unless the user turns it off); the player keeps it.
            bool transition = ApplicationManager.Instance.IsTransitionMode;
            ApplicationManager.Instance.SetTransitionMode(false);
            OnDispose(() => ApplicationManager.Instance.SetTransitionMode(transition));

            var rig = PlayerRig.Create();
            Wire(rig.Minimap.MinimapPanel); // its zoom buttons, which the layout's load updates
            Add<AssemblyDictionary>();
            ApplicationManager.Instance.SetProgressIndicator(Panels.Progress());
            var model = ToolsScene.LoadModel(ToolsScene.WritePumpGlb(DataPath), Go("ModelContainer").transform);
            if (listedModel != null) model.File.Id = listedModel.Id;

            model.File.Experiences = experiences.Select(e => e.experience).ToArray();
            foreach (var (experience, package) in experiences)
            {
                string path = Path.Combine(XR.General.Managers.Get<FileCacheManager>().CachePath, model.File.Id + experience.File);
                File.WriteAllBytes(path, package);
                File.SetLastWriteTimeUtc(path, experience.ModifiedDate);
            }
            ExperienceData.ModelId = model.File.Id;
            ExperienceData.Experience = experiences[0].experience;

            // The CoreUI scene's product structure panel, which lists each loaded model (its row prefabs' widgets).
            var structure = Wired<XR.ProductStructure.ProductStructurePanel>(null);
            var groupRow = GetField<Component>(structure.ModelListingOverlay, "_groupedModelButtonPrefab");
            ToolsScene.Widgets(groupRow);
            ToolsScene.Widgets(GetField<Component>(groupRow, "_threeStateLockToggle"));
            ToolsScene.Widgets(GetField<Component>(structure.ModelListingOverlay, "_modelButtonPrefab"));
            SetStatic(typeof(XR.ProductStructure.BaseProductStructurePanel), "Instance", structure);
            // The layout's menu stands by (waking it needs the whole interaction menu), with its panels.
            var layoutMenu = Standby<InteractionMenuLayoutManager>();
            SetField(layoutMenu, "_progressPanelVM", Panels.Progress());
            SetField(layoutMenu, "_errorPanelVM", Panels.Error());
            Wire(layoutMenu);
            // The component list's Cintoo type toggle, which the layout shows.
            var cintooType = GetField<object>(layoutMenu.ComponentVM, "_cintooTypeStruct");
            cintooType.GetType().GetField("ToggleObject").SetValue(cintooType, Go("Cintoo"));
            SetField(layoutMenu.ComponentVM, "_cintooTypeStruct", cintooType);
            StandbyWired<Solrelia.InteractionMenu.MenuRowLayoutManipulate>();
            // The managers the loads, the edits and the saves touch; the load manager awake, its Start (which sets up
            // the model factory, already set up by the model's load) not run.
            StandbyWired<SaveExperienceManager>().gameObject.SetActive(true);
            Standby<Solrelia.GraphicsSettings.GraphicsSettingsManager>();
            Add<XR.Visibility.HideShowManager>();
            StandbyWired<XR.SwapMaterial.SwapMaterialManager>();
            StandbyWired<XR.ProductStructure.ProductStructureManager>();
            StandbyWired<XR.Animation.AnimationManager>();
            StandbyWired<Solrelia.Checklists.ChecklistsManager>();
            StandbyWired<NavigationManager>();
            StandbyWired<Solrelia.OpenXR.NavigationBehaviour>();
            StandbyWired<Solrelia.SwapComponent.SwapComponentManager>();
            Standby<Solrelia.PathAnalysis.PathAnalysisManager>().EnsureInstance();
            Standby<MeshLineRenderer.DrawMeshLineManager>();
            var loader = Make<XR.CADLoad.LoadManager>();
            loader.enabled = false;
            loader.gameObject.SetActive(true);
            // The library the model listing filled.
            var listed = new[] { model.File }.Concat(library).ToArray();
            Standby<LibraryManager>().Refresh(ref listed);
            // The waypoints the layout processes once loaded (none): the scene holds an empty definition and a panel.
            var waypoints = Standby<XR.Waypoints.WaypointsManager>();
            SetField(waypoints, "_waypointsDefinition", new XR.Waypoints.WaypointsDefinition());
            var waypointsPanel = PanelsRig.Panel<XR.Waypoints.WaypointsPanel>("Waypoints");
            Wire(waypointsPanel);
            SetField(waypoints, "_waypointsPanel", waypointsPanel);
            Wire(waypoints);

            // The layout scene: its main-thread dispatcher, component root and layout behaviour (standing by).
            Add<DalriRa.MainThreadDispatcher>();
            var components = AddWired<ComponentManager>();
            var layout = StandbyWired<LayoutBehaviour>();
            SetField(layout, "_controllerTooltipsManager", rig.Tooltips);
            SetField(layout, "_compManager", components);
            SetField(layout, "_layoutMenuManager", layoutMenu);
            // The layout's undo (its behaviour's Start).
            UndoManager.Instance.Activate();
            return (rig, model, layout);
        }
    }
}
