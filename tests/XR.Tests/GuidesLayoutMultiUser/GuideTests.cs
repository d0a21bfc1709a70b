using System;
using System.Linq;
using Tallafen.Guides;
using Tallafen.Guides.XML;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace XR.Tests.GuidesLayoutMultiUser
{
    public class GuideTests : GuideSceneTest
    {
        public GuideTests(ITestOutputHelper output) : base(output) { }

        [Fact]
        public void OpenGuide_DownloadsThePackageAndShowsTheStartPanel()
        {
            var xml = NewGuide("Pump service", 2, 1);

            OpenGuide(xml);

            Assert.Contains(Web.Requests, r => r.Method == "GET" && r.Path == "Guides/" + xml.Id);
            Assert.True(StartPanel.gameObject.activeSelf);
            Assert.True(Button<Button>(StartPanel, "_operatorButton").interactable);
            Assert.Equal("Pump service", Button<TMP_Text>(StartPanel, "_guideNameText").text);
            Assert.Equal(new[] { "Task 1", "Task 2" }, Guides.DataManager.Tasks.Select(t => t.Name));
            Assert.Equal(xml.Tasks[0].Steps[0].StepID, StepTracker.Instance.CurrentStep);
        }

        [Fact]
        public void PlayGuide_OperatorStepsThroughToTheEndPanel()
        {
            var xml = NewGuide("Pump service", 2, 1);
            OpenGuide(xml);
            var steps = StepIds(xml);

            GetField<Toggle[]>(StartPanel, "_difficultyToggles")[2].isOn = true;
            Button<Button>(StartPanel, "_operatorButton").onClick.Invoke();
            Assert.True(RunUntil(() => StepPanel.gameObject.activeSelf, 5));
            Assert.Equal(GuideDifficulty.Level3, DifficultyManager.Instance.Difficulty);
            Assert.True(Guides.IsOperatorMode);

            var next = Button<Button>(StepPanel, "_nextStepButton");
            next.onClick.Invoke();
            FrameLoop.Step();
            Assert.Equal(steps[1], StepTracker.Instance.CurrentStep);
            Assert.Equal("Step 2/2: Step 2", Button<TMP_Text>(StepPanel, "_stepText").text);
            next.onClick.Invoke();
            FrameLoop.Step();
            Assert.Equal(steps[2], StepTracker.Instance.CurrentStep);
            Assert.Equal("End Guide", Button<TMP_Text>(StepPanel, "_nextStepButtonText").text);
            next.onClick.Invoke();
            FrameLoop.Step();
            Assert.True(EndPanel.gameObject.activeSelf);
            Assert.False(StepPanel.gameObject.activeSelf);
        }
    }
}
