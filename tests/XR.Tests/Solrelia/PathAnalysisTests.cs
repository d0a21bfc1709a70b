using System.Collections.Generic;
using System.IO;
using Solrelia.OpenXR;
using Solrelia.PathAnalysis;
using UnityEngine;
using UnityEngine.Animations;
using XR.ProductionLayout;
using Xunit;

namespace XR.Tests.Solrelia
{
    /// <summary>J4-J6: path analysis in a layout: recording head and hands, saving into the layout file, playing back.</summary>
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
            var layout = new GameObject("Layout");
            layout.transform.SetParent(_rig.Root.transform, false);
            var reset = layout.AddComponent<ResetComponentManager>();
            SetField(layout.AddComponent<ComponentManager>(), "_resetManager", reset);

            var prefab = new GameObject("Controller Tracker");
            prefab.SetActive(false);
            var constraint = prefab.AddComponent<ParentConstraint>();
            constraint.AddSource(new ConstraintSource { weight = 1f });
            constraint.constraintActive = true;
            var trackerPrefab = prefab.AddComponent<PathAnalysisControllerTransformTracker>();
            SetField(trackerPrefab, "_parentConstraint", prefab.GetComponent<ParentConstraint>());
            prefab.SetActive(true);
            prefab.transform.SetParent(null);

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
            manager.GetComponent<PathRecordingManager>().Initialise(manager);

            // Record: the user walks two metres forward over about half a second.
            manager.StartNewUserTransformRecording();
            var start = System.DateTime.UtcNow;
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
            var toSave = BaseComponentManagerBase.Instance.GetPathAnalysisDefinitionsAsync().Result;
            var zip = System.IO.Path.Combine(DataPath, "layout.exp");
            File.WriteAllBytes(zip, new SaveLayout().SaveToZipBytes(new Layout(), toSave));
            var loader = new LoadProductionLayoutFile();
            Assert.True(loader.LoadFromZip(zip, out _));
            var saved = Assert.Single(loader.PathAnalysisDefinitions);
            saved.InitialiseFromXML();

            Assert.Equal(definition.GUID, saved.GUID);
            Assert.Equal("Path 1", saved.Name);
            var types = saved.Paths.ConvertAll(p => p.TrackedObjectType);
            Assert.Contains(TrackedObjectType.User, types);
            Assert.Contains(TrackedObjectType.RightHand, types);
            Assert.Contains(TrackedObjectType.LeftHand, types);
            var user = saved.Paths.Find(p => p.TrackedObjectType == TrackedObjectType.User);
            Assert.True(user.Nodes.Count >= 5, "nodes " + user.Nodes.Count);
            Assert.Equal(new Vector3(0, 1.6f, 0), user.StartNode.Position);
            Assert.Equal(2f, user.LastNode.Position.z, 3);
            Assert.Equal(2f, user.TotalDistance, 2);
            Assert.True(saved.GetTotalElapsedTime() > 0.5f);
        }
    }
}
