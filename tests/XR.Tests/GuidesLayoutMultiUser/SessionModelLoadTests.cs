using System;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
using XR.External;
using XR.ModelSelect;
using XR.MultiUserClient;
using XR.Tests.Tools;
using XRServer;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>The presenter of a session loads a model for everyone.</summary>
    public class SessionModelLoadTests : MultiUserSceneTest
    {
        public SessionModelLoadTests(ITestOutputHelper output) : base(output) { }

        CADModelNetworkBehaviour _model;

        /// <summary>A session that this process's user ("ann") created and presents, with the session's model object and action relay.</summary>
        void JoinSessionAsPresenter()
        {
            SessionWithRig();
            // The measurement behaviour of the rig, which clears its rulers when an experience starts.
            Standby<XR.Measurement.MeasurementBehaviour>();
            // The model's dictionary and the material swapper, which a model load clears.
            Add<XR.Assembly.AssemblyDictionary>();
            StandbyWired<XR.SwapMaterial.SwapMaterialManager>();
            // The model listing's refresh manager, kept from the start-up scene.
            AddWired<SelectableRefreshManager>();
            BuildMultiUserScene();
            // The load manager of the rig, awake, loading into the session's model container (its Start, which
            // hands the model factory the graphics settings' materials, not run: the factory makes its own).
            XR.CADLoad.BaseLoadManager.Instance = null;
            var loader = Make<XR.CADLoad.LoadManager>();
            SetField(loader, "_modelContainerTransform", GetField<Transform>(Session, "modelContainer"));
            loader.enabled = false;
            loader.gameObject.SetActive(true);
            // The graphics settings, whose small-mesh setting each loaded model's LOD handler follows.
            Standby<Solrelia.GraphicsSettings.GraphicsSettingsManager>();
            // The session's model view, awake with the behaviour that places the model.
            var modelView = GetField<XR.CADModel.CADModelViewModel>(Session, "modelVM");
            modelView.gameObject.AddComponent<PositionModelBehaviour>();
            modelView.gameObject.SetActive(true);
            // The session's comments manager, awake in the scene (its comment marker kept under the comments view).
            var comments = GetField<XR.Comments.CommentsManager>(Session, "commentsManager");
            var commentsView = GetField<XR.Comments.CommentsViewModel>(comments, "_commentsVM");
            SetField(GetField<XR.Comments.AvatarViewModel>(commentsView, "avatarVM"), "_commentsParent", commentsView.transform);
            comments.gameObject.SetActive(true);
            // This scene has no room transition.
            SetField(Session, "transitionManager", null);
            Assert.True(RunUntil(() => Client.IsPresenter && Session.IsPresenter && !GetField<bool>(Session, "_isInitialising"), 5));
            _model = UnityEngine.Object.FindObjectOfType<CADModelNetworkBehaviour>();
        }

        /// <summary>
        /// The presenter picks a model in the model selection: the server sets it on the session's model
        /// object, and this user's client loads it.
        /// </summary>
        [Fact]
        public void LoadForEveryone_APresentersSelectedModelIsLoadedBySessionUsers()
        {
            JoinSessionAsPresenter();
            var glb = File.ReadAllBytes(ToolsScene.WritePumpGlb(DataPath));
            var file = new CADFile(Guid.NewGuid(), "Pump.glb", new DateTime(2024, 5, 1, 10, 0, 0, DateTimeKind.Utc), glb.Length, null);
            string xml = $"<CADFile><Id>{file.Id}</Id><Name>{file.Name}</Name><FileSize>{glb.Length}</FileSize><ModifiedDate>2024-05-01T10:00:00Z</ModifiedDate></CADFile>";
            Web.On("GET", $"Models/{file.Id}/info", r => FakeWebService.Response.Text($"<ArrayOfCADFile>{xml}</ArrayOfCADFile>"));
            Web.On("GET", $"binarymodels/{file.Id}", r => FakeWebService.Response.Bytes(glb));

            ((SelectModelViewModel)ApplicationManager.Instance.ModelSelectionMenu).LoadModel(file, null);

            // The server set the model on the session's model object, and this user's client has loaded it into
            // the session's model container.
            Assert.True(RunUntil(() => XR.Assembly.AssemblyManager.Instance.Id == file.Id && !GetField<bool>(Session, "_isLoading"), 10));
            Assert.Equal(file.Id.ToString(), GetField<NetworkVariable<NGOString>>(_model, "_modelId").Value.ToString());
            Assert.Equal(ExperienceType.Visualization, GetField<NetworkVariable<ExperienceType>>(_model, "_expType").Value);
            Assert.Equal(file.Id, ApplicationManager.Instance.CurrentBaseCADFile.Id);
            Assert.True(XR.Assembly.AssemblyManager.Instance.Root.transform.IsChildOf(GetField<Transform>(Session, "modelContainer")));
            Assert.Single(Web.Requests, r => r.Method == "GET" && r.Path == $"binarymodels/{file.Id}");
        }
    }
}
