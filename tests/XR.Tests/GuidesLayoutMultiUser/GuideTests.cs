/*
 * Each test builds a guide file with NewGuide, opens it with OpenGuide (packaged on the stub web
 * service, picked from the listing, loaded up to the start panel), then drives it as a user would
 * by invoking the panels' private buttons. After each action it steps the frame loop or waits with
 * RunUntil and checks the step tracker, which panels are shown and the managers' state. The author
 * and comment tests also save, list the guide again and download its package, so they check what
 * the web service really stored.
 */
using System;
using System.Collections.Generic;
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
            // Two tasks, the first with two steps and the second with one, so the guide has three
            // steps in all.
            var xml = NewGuide("Pump service", 2, 1);

            OpenGuide(xml);

            Assert.Equal("Line 1", Opened.Folder);
            Assert.True(StartPanel.gameObject.activeSelf);
            Assert.True(Button<Button>(StartPanel, "_operatorButton").interactable);
            Assert.Equal("Pump service", Button<TMP_Text>(StartPanel, "_guideNameText").text);
            Assert.Equal(new[] { "Task 1", "Task 2" }, Guides.DataManager.Tasks.Select(t => t.Name));
            // Loading alone already makes the first step of the first task the current one, before
            // any mode is picked.
            Assert.Equal(xml.Tasks[0].Steps[0].StepID, StepTracker.Instance.CurrentStep);
        }

        [Fact]
        public void PlayGuide_OperatorStepsThroughToTheEndPanel()
        {
            var xml = NewGuide("Pump service", 2, 1);
            OpenGuide(xml);
            var steps = StepIds(xml);

            // Of the four difficulty toggles, index 2 is checked against Level3 below.
            GetField<Toggle[]>(StartPanel, "_difficultyToggles")[2].isOn = true;
            Button<Button>(StartPanel, "_operatorButton").onClick.Invoke();
            Assert.True(RunUntil(() => StepPanel.gameObject.activeSelf, 5));
            Assert.Equal(GuideDifficulty.Level3, DifficultyManager.Instance.Difficulty);
            Assert.True(Guides.IsOperatorMode);

            var next = Button<Button>(StepPanel, "_nextStepButton");
            next.onClick.Invoke();
            FrameLoop.Step();
            // StepIds flattens the steps across tasks, so steps[1] is Task 1's second step; the
            // step text counts within its task, giving "2/2".
            Assert.Equal(steps[1], StepTracker.Instance.CurrentStep);
            Assert.Equal("Step 2/2: Step 2", Button<TMP_Text>(StepPanel, "_stepText").text);
            next.onClick.Invoke();
            FrameLoop.Step();
            // steps[2] is Task 2's only step, the last of the guide, so the next button now reads
            // "End Guide" and a third click leaves the step panel for the end panel.
            Assert.Equal(steps[2], StepTracker.Instance.CurrentStep);
            Assert.Equal("End Guide", Button<TMP_Text>(StepPanel, "_nextStepButtonText").text);
            next.onClick.Invoke();
            FrameLoop.Step();
            Assert.True(EndPanel.gameObject.activeSelf);
            Assert.False(StepPanel.gameObject.activeSelf);
        }

        [Fact]
        public void AuthorGuide_AddsAStepATetherAndAToolThenSavesThePackage()
        {
            var xml = NewGuide("Pump service", 1);
            OpenGuide(xml);

            Button<Button>(StartPanel, "_authorButton").onClick.Invoke();
            Assert.True(RunUntil(() => StepPanel.gameObject.activeSelf, 5));
            Assert.True(Guides.IsAuthorMode);

            // Adding a step moves the tracker onto the new step, so newStep is read straight after
            // the click and the name, tether and tool below all land on it.
            Button<Button>(OutlinePanel, "_addStepButton").onClick.Invoke();
            var newStep = StepTracker.Instance.CurrentStep;
            Assert.NotEqual(xml.Tasks[0].Steps[0].StepID, newStep);
            Button<TMP_InputField>(OutlinePanel, "_stepNameInput").onEndEdit.Invoke("Loosen the bolts");
            Button<Button>(StepPanel, "_generateTetherButton").onClick.Invoke();
            // ToolThumbnail opens the media panel on its tools tab and waits for the Cloth
            // thumbnail; clicking it places that tool on the current step.
            Button<Button>(ToolThumbnail("Cloth"), "_button").onClick.Invoke();
            FrameLoop.Step();

            QuitPanel.SaveClicked();
            var message = Button<TextMeshProUGUI>(QuitPanel, "_messageText");
            Assert.True(RunUntil(() => message.text == "Guide saved.", 15));

            // The guide is replaced: listed once, under its id, and what it holds now is what was saved.
            var saved = Download(Assert.Single(ListGuides(), g => g.Id == xml.Id));
            // The added step follows the original one within Task 1.
            Assert.Equal(new[] { xml.Tasks[0].Steps[0].StepID, newStep }, saved.Tasks[0].Steps.Select(s => s.StepID));
            Assert.Equal("Loosen the bolts", saved.Tasks[0].Steps[1].Name);
            Assert.NotEqual("", saved.Tasks[0].Steps[1].TetherPosition);
            var cloth = Assert.Single(saved.Tools);
            Assert.Equal("Cloth", cloth.Name);
            var states = Assert.Single(cloth.Instances).States;
            // The saved Cloth instance keeps one state per step and is active only on the step it
            // was added on.
            Assert.False(states.Single(st => st.StepId == xml.Tasks[0].Steps[0].StepID).Active);
            Assert.True(states.Single(st => st.StepId == newStep).Active);
            Assert.True(RunUntil(() => !QuitPanel.gameObject.activeSelf, 10));
        }

        [Fact]
        public void CommentOnAStep_TheOperatorsCommentIsSavedWithTheGuideOnExit()
        {
            var xml = NewGuide("Pump service", 2);
            OpenGuide(xml);
            Button<Button>(StartPanel, "_operatorButton").onClick.Invoke();
            Assert.True(RunUntil(() => StepPanel.gameObject.activeSelf, 5));

            // With no step advanced, the comment is recorded on the first step, which is what is
            // asserted below.
            Button<Button>(StepPanel, "_commentsButton").onClick.Invoke();
            CommentsPanel.RecordTextCommentClicked();
            Button<TMP_InputField>(CommentsPanel, "_commentText").text = "The bolt is seized";
            CommentsPanel.AcceptComment();
            FrameLoop.Step();
            // Quitting in operator mode offers the yes button; ExitYesClicked is what saves the
            // comments with the guide.
            Button<Button>(StepPanel, "_quitButton").onClick.Invoke();
            Assert.True(GetField<GameObject>(QuitPanel, "_yesButton").activeSelf);
            QuitPanel.ExitYesClicked();
            Assert.True(RunUntil(() => GetField<TextMeshProUGUI>(QuitPanel, "_messageText").text == "Comments saved.", 15));

            var comment = Assert.Single(Download(Assert.Single(ListGuides(), g => g.Id == xml.Id)).Comments);
            Assert.Equal("The bolt is seized", comment.Text);
            Assert.Equal(xml.Tasks[0].Steps[0].StepID, comment.StepId);
            Assert.Equal(Tallafen.Guides.Comments.GuideCommentType.Text, comment.Type);
            Assert.True(RunUntil(() => !QuitPanel.gameObject.activeSelf, 10));
        }

        [Fact]
        public void AutoPlay_UsesTheStepsToolAndPlaysThroughToTheEndPanel()
        {
            var xml = NewGuide("Pump service", 3);
            var steps = StepIds(xml);
            // The Cloth activator is active only on the middle one of the three steps.
            AddActivator(xml, ActivatorType.Cloth, steps[1]);
            OpenGuide(xml);
            var visited = new List<Guid>();
            var activated = new List<bool>();
            // The handlers are attached before playback starts so that every step load and unload
            // is recorded. On unload, a step with no activators records true, since All over an
            // empty set is true.
            StepTracker.Instance.OnLoadStep += () => visited.Add(StepTracker.Instance.CurrentStep);
            StepTracker.Instance.OnUnloadStep += () => activated.Add(Guides.ProgressTracker.ToolActivatorsThisStep.All(a => a.HasBeenActivated));

            Button<Button>(StartPanel, "_autoPlaybackButton").onClick.Invoke();

            Assert.True(RunUntil(() => EndPanel.gameObject.activeSelf, 20));
            Assert.Equal(steps, visited);
            // Counting inactive objects too, the toolbox holds exactly one activator, the one from
            // the guide file.
            Assert.Single(Toolbox.Instance.GetComponentsInChildren<ToolActivator>(true));
            Assert.All(activated, Assert.True);
            Assert.Equal(GuideDifficulty.Level1, DifficultyManager.Instance.Difficulty);
        }
    }
}
