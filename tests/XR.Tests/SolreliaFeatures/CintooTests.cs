using System.Collections;
using DalriRa;
using UnityEngine;
using XR.General;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// Opening a Cintoo project of a layout. The Cintoo cloud stand-in answers every request with an error,
    /// so the path tested is the one the user sees when the cloud cannot be reached.
    /// </summary>
    public class CintooTests : EngineTest
    {
        readonly CintooManager _cintoo;
        readonly CintooInteractionManager _interaction;
        readonly MessagePanelViewModel _message;
        readonly ProgressPanelViewModel _progress;
        readonly ErrorPanelViewModel _error;

        public CintooTests()
        {
            // The layout scene's licensing manager (the server answered no functionality: the licence mode before
            // feature licences, which gives Cintoo) and its Cintoo managers with their panels.
            new GameObject("LicensingManager").AddComponent<LicensingManager>();
            _message = Panels.Message();
            _progress = Panels.Progress();
            _error = Panels.Error();
            _cintoo = Make<CintooManager>();
            _interaction = Make<CintooInteractionManager>();
            SetField(_cintoo, "_cintooInteractionManager", _interaction);
            SetField(_cintoo, "_messagePanelVM", _message);
            SetField(_cintoo, "_progressPanelVM", _progress);
            SetField(_cintoo, "_errorPanelVM", _error);
            SetField(_interaction, "_cintooManager", _cintoo);
            _cintoo.gameObject.SetActive(true);
            _interaction.gameObject.SetActive(true);
            FrameLoop.Step();
        }

        /// <summary>Runs a coroutine as the layout's manager does (StartCoroutine) until it ends.</summary>
        bool Run(IEnumerator routine)
        {
            bool done = false;
            _cintoo.StartCoroutine(Then(routine, () => done = true));
            return RunUntil(() => done, 2);
        }

        static IEnumerator Then(IEnumerator routine, System.Action then)
        {
            yield return routine;
            then();
        }

        /// <summary>What ProductionLayoutManager.MonitorOpenCintooProject does: the licence, then the project.</summary>
        void OpenProject(string projectId)
        {
            Assert.True(Run(_cintoo.GetCintooLicense()));
            Assert.True(BaseLicensingManager.Instance.IsCintooLicense);
            _interaction.OpenCintooProject(projectId);
        }

        [Fact]
        public void OpeningAProject_WhenTheCintooCloudCannotBeReached_ShowsTheErrorAndLeavesNoProjectOpen()
        {
            OpenProject("project-7");
            // The user is asked to sign in through the web browser while projects are fetched.
            Assert.True(_message.gameObject.activeSelf);
            Assert.True(_progress.gameObject.activeSelf);
            Assert.True(_cintoo.RefreshingProjects);

            Assert.True(RunUntil(() => _interaction.LoadError, 2));
            FrameLoop.Step();
            Assert.True(_cintoo.CintooError);
            Assert.False(_cintoo.CintooProjectsFetched || _cintoo.CintooProjectOpen || _interaction.ProjectOpened);
            Assert.Equal(string.Empty, _cintoo.OpenCintooProjectID);
            Assert.False(_message.gameObject.activeSelf);
            Assert.False(_progress.gameObject.activeSelf);
            Assert.True(_error.gameObject.activeSelf);
            Assert.Equal("Cintoo", Panels.Title(_error));
            Assert.Contains("https://aec.cintoo.com", Panels.Text(_error));
            Assert.Null(_cintoo.GetCintooProjects());

            // The layout then closes the project it could not open.
            Assert.True(Run(_interaction.CloseCintooProject()));
            Assert.Equal(string.Empty, _interaction.RootWorkzoneID);
        }

        [Fact]
        public void AfterAFailure_TheNextOpenSignsInAgainWithANewSession()
        {
            OpenProject("project-7");
            Assert.True(RunUntil(() => _interaction.LoadError, 2));
            FrameLoop.Step();
            var firstSession = _cintoo.ClientSession;
            Assert.False(_cintoo.IsInitialised);

            _error.OnClose();
            OpenProject("project-8");
            Assert.False(_interaction.LoadError);
            Assert.NotSame(firstSession, _cintoo.ClientSession);
            Assert.True(_message.gameObject.activeSelf);
            Assert.True(RunUntil(() => _interaction.LoadError, 2));
            FrameLoop.Step();
            Assert.True(_error.gameObject.activeSelf);
        }
    }
}
