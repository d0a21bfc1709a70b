using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Base of the tools tests: records the exceptions the frame loop catches and logs (a script message or a
    /// coroutine that threw), so a test can tell a job that finished from one that broke off in the middle.
    /// </summary>
    public abstract class ToolsTest : EngineTest
    {
        protected readonly List<string> Exceptions = new List<string>();
        protected readonly List<string> Errors = new List<string>();

        protected ToolsTest()
        {
            Application.logMessageReceived += OnLog;

            // ApplicationManager lives for the whole process; each test starts the player afresh, with no tool mode
            // on and no tool hooked to the pointer.
            var app = ApplicationManager.Instance;
            app.OnGazeEnterMeshNode = null;
            app.OnGazeExitMeshNode = null;
            app.OnSelectMeshNode = null;
            app.OnAttachMeshNode = null;
            app.OnStickyNoteMeshNode = null;
            app.OnShowComponent = null;
            app.OnShowAllComponents = null;
            app.OnChangeSwapMaterialMode = null;
            app.SetSwapMaterialMode(false);
            app.ComponentHide(false);
            app.SetShowMetaDataMode(false);
            app.SetEverythingLoaded(false);
            XR.External.ExperienceData.Experience = null;
            XR.External.ExperienceData.ModelId = System.Guid.Empty;
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            if (type == LogType.Error) lock (Errors) Errors.Add(condition);
            if (type == LogType.Exception) lock (Exceptions) Exceptions.Add(condition + "\n" + stackTrace + "\n(logged from)\n" + System.Environment.StackTrace);
        }

        protected void AssertNoExceptions()
        {
            lock (Exceptions) Assert.True(Exceptions.Count == 0, string.Join("\n---\n", Exceptions));
        }

        public override void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            base.Dispose();
        }
    }
}
