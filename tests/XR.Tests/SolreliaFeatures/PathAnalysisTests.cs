/*
 * Tests path analysis in a production layout. The tests cover recording a walk into head and hand
 * paths, ending and cancelling recorder groups, loading a saved analysis and replaying it, and the
 * unsaved-change bookkeeping behind a layout save. AddPathAnalysis builds the objects all four
 * tests share. Each test then wakes the rig, steps a frame and calls EnsureInstance before using
 * the manager. Saving tests write the layout zip into DataPath and read it back with
 * LoadProductionLayoutFile. SetDisplayPrefabs and AddOverviewPage add the parts only the playback
 * test needs.
 */
using System.Collections.Generic;
using System.IO;
using Solrelia.OpenXR;
using Solrelia.PathAnalysis;
using Solrelia.PathAnalysis.UI;
using TMPro;
using UnityEngine.UI;
using UnityEngine;
using UnityEngine.Animations;
using XR.ProductionLayout;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Path analysis in a layout: recording head and hands, saving into the layout file, playing back.</summary>
    public class PathAnalysisTests : EngineTest
    {
        readonly XRRig _rig;

        public PathAnalysisTests() { _rig = new XRRig(); }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        /// <summary>
        /// The layout scene's path analysis objects: the manager with its recording and display managers and the
        /// controller tracker prefab, and the layout's component manager. The manager's own set-up links the
        /// recording manager to it (the rest of that set-up builds the layout's panel and menus).
        /// </summary>
        PathAnalysisManager AddPathAnalysis()
        {
            // The layout object carries a ComponentManager whose _resetManager is the
            // ResetComponentManager beside it.
            var layout = new GameObject("Layout");
            layout.transform.SetParent(_rig.Root.transform, false);
            var reset = layout.AddComponent<ResetComponentManager>();
            SetField(layout.AddComponent<ComponentManager>(), "_resetManager", reset);

            // The tracker prefab is built inactive and given a ParentConstraint with one source of
            // weight 1 and no source transform. It is then activated; _parentConstraint is that
            // same constraint.
            var prefab = new GameObject("Controller Tracker");
            prefab.SetActive(false);
            var constraint = prefab.AddComponent<ParentConstraint>();
            constraint.AddSource(new ConstraintSource { weight = 1f });
            constraint.constraintActive = true;
            var trackerPrefab = prefab.AddComponent<PathAnalysisControllerTransformTracker>();
            SetField(trackerPrefab, "_parentConstraint", prefab.GetComponent<ParentConstraint>());
            prefab.SetActive(true);
            prefab.transform.SetParent(null);

            // The manager, recording manager and display manager share one object, so tests reach
            // the other two with GetComponent.
            var go = new GameObject("Path Analysis");
            go.transform.SetParent(_rig.Root.transform, false);
            var manager = go.AddComponent<PathAnalysisManager>();
            var recording = go.AddComponent<PathRecordingManager>();
            SetField(manager, "_recordingManager", recording);
            SetField(manager, "_displayManager", go.AddComponent<PathDisplayManager>());
            SetField(manager, "_controllerTransformTrackerPrefab", trackerPrefab);
            return manager;
        }

        [Fact]
        public void RecordingTheUserWalkingGivesHeadAndHandPathsThatTheLayoutFileKeeps()
        {
            PlayerPrefs.SetFloat("PathAnalysisRecorderPollRate", 0.05f);
            _rig.AddPointers().AddControllers().AddPlayer();
            var manager = AddPathAnalysis();
            _rig.Wake();
            FrameLoop.Step();
            manager.EnsureInstance();
            // Initialise links the recording manager to the manager by hand; the cancel test does
            // the same.
            manager.GetComponent<PathRecordingManager>().Initialise(manager);

            // Record: the user walks two metres forward over about half a second.
            manager.StartNewUserTransformRecording();
            var start = System.DateTime.UtcNow;
            // Each poll moves the origin along z to min(2, 4t). At t = 0.25 s it is at 1 m, from
            // 0.5 s it rests at 2 m, and polling stops once t passes 0.6 s, so the last samples
            // sit at the end point.
            RunUntil(() =>
            {
                float t = (float)(System.DateTime.UtcNow - start).TotalSeconds;
                _rig.OriginObject.transform.position = new Vector3(0, 0, Mathf.Min(2f, t * 4f));
                return t > 0.6f;
            });
            manager.StopRecorderGroup();

            // The completed recording becomes one definition, saved into the layout's path analyses.
            var definition = PathRecordingManager.Instance.CurrentGroup.GetDefinition(true);
            manager.SavePathAnalysisDefinitionToLayout(definition, null);
            Assert.Equal(1, manager.UnsavedPathRecordingsCount);

            // What the layout save writes: the layout file with pathAnalysis.xml, read back as the layout loader does.
            var toSave = Await(BaseComponentManagerBase.Instance.GetPathAnalysisDefinitionsAsync());
            var zip = System.IO.Path.Combine(DataPath, "layout.exp");
            File.WriteAllBytes(zip, new SaveLayout().SaveToZipBytes(new Layout(), toSave));
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(zip, out _));
            var saved = Assert.Single(loader.PathAnalysisDefinitions);
            saved.InitialiseFromXML();

            // The GUID survives the round trip, and the first recording is named "Path 1".
            Assert.Equal(definition.GUID, saved.GUID);
            Assert.Equal("Path 1", saved.Name);
            var types = saved.Paths.ConvertAll(p => p.TrackedObjectType);
            Assert.Contains(TrackedObjectType.User, types);
            Assert.Contains(TrackedObjectType.RightHand, types);
            Assert.Contains(TrackedObjectType.LeftHand, types);
            var user = saved.Paths.Find(p => p.TrackedObjectType == TrackedObjectType.User);
            // The user path must have at least five nodes, start at (0, 1.6, 0) and end at z 2
            // within three decimals. Its total distance is 2 within two decimals, the straight 0
            // to 2 m walk. The elapsed time exceeds 0.5 s, the time the walk took.
            Assert.True(user.Nodes.Count >= 5, "nodes " + user.Nodes.Count);
            Assert.Equal(new Vector3(0, 1.6f, 0), user.StartNode.Position);
            Assert.Equal(2f, user.LastNode.Position.z, 3);
            Assert.Equal(2f, user.TotalDistance, 2);
            Assert.True(saved.GetTotalElapsedTime() > 0.5f);
        }
    
        [Fact]
        public void ARecordingWhoseOnlyTrackerGoesAwayEndsOnItsOwn_AndACancelEndsAGroupOnce()
        {
            // There is no AddPlayer here; the tracked user comes from a plain tracker object
            // instead.
            _rig.AddPointers().AddControllers();
            var manager = AddPathAnalysis();
            _rig.Wake();
            FrameLoop.Step();
            manager.EnsureInstance();
            var recording = manager.GetComponent<PathRecordingManager>();
            recording.Initialise(manager);
            var stops = new List<bool>();
            // Each stop event appends its cancelled flag, so the list shows both how many stops
            // happened and how each ended.
            recording.RecorderGroupStopped += (group, cancelled) => stops.Add(cancelled);

            // Any new tracker is recorded; when the only tracked object goes away the group has ended.
            recording.SetNewTrackerReactionMode(NewTrackerReactionMode.RecordAny);
            // In RecordAny mode a newly initialised tracker is recorded without a start call.
            // After ten frames the group has a recorder in progress. Removing the only tracker
            // ends the group, reported once as not cancelled.
            var walker = new GameObject("Walker").AddComponent<PathAnalysisTransformTracker>();
            walker.Initialise(TrackedObjectType.User);
            FrameLoop.Run(10);
            Assert.True(recording.CurrentGroup.HasRecordersInProgress);
            walker.Remove();
            FrameLoop.Step();
            Assert.Equal(new[] { false }, stops);

            // A new group cancelled from the panel is reported once, as cancelled.
            recording.ClearCurrentRecorderGroup();
            new GameObject("Walker 2").AddComponent<PathAnalysisTransformTracker>().Initialise(TrackedObjectType.User);
            FrameLoop.Run(10);
            manager.StopRecorderGroup(true);
            Assert.Equal(new[] { false, true }, stops);
            Assert.Null(recording.CurrentGroup);
        }

        /// <summary>A saved layout's path analysis file: one user walking one metre forward, then two to the right.</summary>
        const string SavedPathAnalysisXml = @"<?xml version=""1.0"" encoding=""utf-8""?>
<ArrayOfPathAnalysisDefinition>
  <PathAnalysisDefinition>
    <Name>Walk to the press</Name>
    <Guid>5f0c1d7e-2d5b-4a8e-9a43-7e1f4b3c2a10</Guid>
    <LastModifiedTimeUTC>2024-05-02T09:30:00Z</LastModifiedTimeUTC>
    <Paths>
      <Path>
        <TrackedObjectType>User</TrackedObjectType>
        <ObjectName>User Position</ObjectName>
        <Nodes>
          <Node Position=""0,1.7,0"" Rotation=""0,0,0"" ElapsedTime=""0"" />
          <Node Position=""0,1.7,1"" Rotation=""0,0,0"" ElapsedTime=""1"" />
          <Node Position=""2,1.7,1"" Rotation=""0,90,0"" ElapsedTime=""3"" />
        </Nodes>
      </Path>
    </Paths>
  </PathAnalysisDefinition>
</ArrayOfPathAnalysisDefinition>";

        /// <summary>
        /// Creates a named child with worldPositionStays false, so it keeps a zero local offset
        /// under its parent.
        /// </summary>
        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }

        /// <summary>
        /// Despite its name, adds any component T on a new named child.
        /// </summary>
        static T Text<T>(GameObject parent, string name) where T : Component => Child(parent, name).AddComponent<T>();

        /// <summary>The display prefabs of the path display manager (path line with its ghost, node marker, user ghost).</summary>
        static void SetDisplayPrefabs(PathDisplayManager displays)
        {
            // The display prefabs sit under one holder that is made inactive at the end, so the
            // prefab objects neither show nor run. One Standard material fills the node, line and
            // user slots.
            var prefabs = new GameObject("Prefabs");
            var material = new Material(Shader.Find("Standard"));
            var display = Child(prefabs, "Path Display").AddComponent<PathDisplay>();
            SetField(display, "_lineRenderer", display.gameObject.AddComponent<LineRenderer>());
            SetField(display, "_avatarContainer", Child(display.gameObject, "Avatar"));
            SetField(display, "_avatarComponentFallback", Child(display.gameObject, "Fallback"));
            var ghost = Child(prefabs, "User Ghost").AddComponent<UserPathGhostVisuals>();
            Child(ghost.gameObject, "Head").AddComponent<MeshRenderer>();
            SetField(display, "_avatarModelPrefab", ghost);
            SetField(display, "_originalNodeMat", material);
            SetField(display, "_originalLineMat", material);
            SetField(display, "_originalUserMat", material);
            var node = Child(prefabs, "Node").AddComponent<PathNodeIndicator>();
            SetField(node, "_componentVisualsContainer", Child(node.gameObject, "Component"));
            SetField(node, "_userVisualsContainer", Child(node.gameObject, "User"));
            SetField(node, "_componentSphereMeshRenderer", Child(node.gameObject, "Sphere").AddComponent<MeshRenderer>());
            SetField(node, "_userSphereMeshRenderer", Child(node.gameObject, "Head").AddComponent<MeshRenderer>());
            SetField(node, "_userArrowHeadMeshRenderer", Child(node.gameObject, "Arrow").AddComponent<MeshRenderer>());
            SetField(displays, "_pathDisplayPrefab", display);
            SetField(displays, "_pathNodeIndicatorPrefab", node);
            prefabs.SetActive(false);
        }

        /// <summary>The path analysis panel's overview page with its rows, playback controls and video area.</summary>
        PathAnalysisOverviewInterface AddOverviewPage()
        {
            // Builds the overview page under the rig root. Its object row prefab is inactive and
            // has no parent, so only copies the page makes appear under "Rows".
            var page = new GameObject("Overview Page");
            page.transform.SetParent(_rig.Root.transform, false);
            var overview = page.AddComponent<PathAnalysisOverviewInterface>();
            SetField(overview, "_titleText", Text<TextMeshProUGUI>(page, "Title"));
            SetField(overview, "_summaryText", Text<TextMeshProUGUI>(page, "Summary"));
            SetField(overview, "_newRecordingGroup", Child(page, "New Recording"));
            SetField(overview, "_newRecordingNameInputField", Text<TMP_InputField>(page, "Name"));
            SetField(overview, "_objectRowsParent", Child(page, "Rows").transform);
            var rowPrefab = new GameObject("Object Row");
            rowPrefab.SetActive(false);
            var row = rowPrefab.AddComponent<PathOverviewObjectDetailsRow>();
            SetField(row, "_objectNameText", Text<TextMeshProUGUI>(rowPrefab, "Name"));
            SetField(row, "_distanceText", Text<TextMeshProUGUI>(rowPrefab, "Distance"));
            SetField(row, "_timeText", Text<TextMeshProUGUI>(rowPrefab, "Time"));
            SetField(row, "_pathColorButtonImage", Text<Image>(rowPrefab, "Colour"));
            SetField(row, "_pathVisualsButtonImage", Text<Image>(rowPrefab, "Visible"));
            SetField(overview, "_objectRowPrefab", row);
            SetField(overview, "_playToggle", Text<Toggle>(page, "Play"));
            SetField(overview, "_timelineSlider", Text<Slider>(page, "Timeline"));
            SetField(overview, "_playbackTimeText", Text<TextMeshProUGUI>(page, "Time"));
            SetField(overview, "_videoOptionsButton", Text<Button>(page, "Video Options"));
            SetField(overview, "_videoSelectionButtonContainer", Child(page, "Videos").transform);
            return overview;
        }

        [Fact]
        public void ASavedPathAnalysisLoadedWithTheLayoutIsDrawnAndItsGhostReplaysTheWalk()
        {
            _rig.AddPointers().AddControllers().AddPlayer();
            var manager = AddPathAnalysis();
            var displays = manager.GetComponent<PathDisplayManager>();
            SetDisplayPrefabs(displays);
            var overview = AddOverviewPage();
            _rig.Wake();
            FrameLoop.Step();
            manager.EnsureInstance();

            // The layout's file is loaded and its definitions handed to the manager, as the layout manager does.
            var zip = System.IO.Path.Combine(DataPath, "layout.exp");
            // The layout is saved with no definitions. The saved XML is then added to that zip in
            // place under PathAnalysisManager.XML_FILENAME, so the loader finds it as a stored
            // entry.
            File.WriteAllBytes(zip, new SaveLayout().SaveToZipBytes(new Layout(), null));
            using (var archive = Ionic.Zip.ZipFile.Read(zip))
            {
                archive.AddEntry(PathAnalysisManager.XML_FILENAME, SavedPathAnalysisXml);
                archive.Save();
            }
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(zip, out _));
            manager.SetInitialPathAnalysisDefinitions(loader.PathAnalysisDefinitions);

            // Review: the saved analysis is listed and opened in the overview.
            var definition = Assert.Single(manager.GetInstanceDefinitionsToList());
            overview.DisplayPathAnalysisInstance(definition, false);

            // One display is drawn, with one line point per node; the third point is the last node
            // (2, 1.7, 1). The row's distance is 1 m forward plus 2 m right, shown as "3.00m". The
            // duration is the last node's elapsed time, 3 s.
            var display = Assert.Single(displays.ActivePathDisplays);
            var line = display.GetComponent<LineRenderer>();
            Assert.Equal(3, line.positionCount);
            Assert.Equal(new Vector3(2, 1.7f, 1), line.GetPosition(2));
            Assert.Equal("Walk to the press", GetField<TextMeshProUGUI>(overview, "_titleText").text);
            var row = GetField<Transform>(overview, "_objectRowsParent").GetChild(0).GetComponent<PathOverviewObjectDetailsRow>();
            Assert.Equal("3.00m", GetField<TextMeshProUGUI>(row, "_distanceText").text);
            Assert.Equal(3f, overview.PathDuration);

            // Play: after 1.5 s the ghost is a quarter of the way along the second leg; at the end it stops there.
            var ghost = GetField<GameObject>(display, "_avatarContainer").transform;
            overview.OnPlayToggleValueChanged(true);
            FrameLoop.Run(90);
            Assert.True((ghost.position - new Vector3(0.5f, 1.7f, 1)).magnitude < 0.05f, "ghost at " + ghost.position);
            FrameLoop.Run(120);
            Assert.Equal(new Vector3(2, 1.7f, 1), ghost.position);
            Assert.False(GetField<Toggle>(overview, "_playToggle").isOn);
            Assert.Equal(1f, overview.PathProgress);
        }
    
        /// <summary>
        /// A bare definition with an empty path list, enough for the save bookkeeping to handle.
        /// </summary>
        static PathAnalysisDefinition Definition(string name, System.Guid id)
            => new PathAnalysisDefinition { Name = name, GUID = id, Paths = new List<global::Solrelia.PathAnalysis.Path>() };

        [Fact]
        public void ASaveKeepsTheLayoutsAnalysesLessTheDeletedOnesWithEditedOnesReplacingTheirOriginals()
        {
            _rig.AddPointers().AddControllers();
            var manager = AddPathAnalysis();
            _rig.Wake();
            FrameLoop.Step();
            manager.EnsureInstance();
            // A and B start as the layout's saved analyses.
            var a = Definition("Path A", System.Guid.NewGuid());
            var b = Definition("Path B", System.Guid.NewGuid());
            manager.SetInitialPathAnalysisDefinitions(new List<PathAnalysisDefinition> { a, b });

            // A is deleted, B is saved again after an edit, and C is a new recording.
            manager.DeletePathAnalysisDefinition(a);
            var editedB = Definition("Path B", b.GUID);
            manager.SavePathAnalysisDefinitionToLayout(editedB, null);
            var c = Definition("Path C", System.Guid.Empty);
            manager.SavePathAnalysisDefinitionToLayout(c, null);

            Assert.NotEqual(System.Guid.Empty, c.GUID);
            Assert.Equal("2 unsaved Path Analysis recordings and 1 unsaved Path Analysis deletion", manager.GetUnsavedContentString());
            Assert.False(manager.CheckNewInstanceNameIsUnique("path b"));
            Assert.True(manager.CheckNewInstanceNameIsUnique("Path A"));
            var toSave = manager.GetInstanceDefinitionsToList();
            Assert.Equal(new[] { editedB, c }, toSave);

            // Deleting a recording not yet saved just drops it; after the layout save nothing is pending.
            manager.DeletePathAnalysisDefinition(c);
            Assert.Equal(1, manager.UnsavedPathRecordingsCount);
            Await(manager.NotifyLayoutSaveCompletedAsync());
            Assert.False(manager.HasUnsavedChanges);
            Assert.True(manager.CheckDefinitionIsSavedToLayout(editedB));
            Assert.Equal("", manager.GetUnsavedContentString());
        }
    }
}
