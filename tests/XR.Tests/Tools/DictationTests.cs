/*
 * Tests the dictation panel on a machine with no speech recogniser. MakePanel builds a
 * DictationPanel, injecting status and hypothesis texts into its private fields, and MakeField
 * builds a selectable input field holding some text. The tests check that a failed start is
 * reported at once and again when the recogniser completes. They check that a retry reports the
 * same failure. They also check that starting a second panel closes the first, and that a late
 * stop from the first panel leaves the second dictating. A theory table pins how JoinText adds a
 * phrase to existing text.
 */
using TMPro;
using UnityEngine;
using XR.Dictation;
using XR.Keyboard;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Dictating into a text field. The speech recogniser is not available here.</summary>
    public class DictationTests : EngineTest
    {
        /// <summary>
        /// Returns the status text through out, so a test can read the messages the panel writes.
        /// The field names given to SetField must match the panel's private fields.
        /// </summary>
        static DictationPanel MakePanel(out TMP_Text status)
        {
            var panel = Make<DictationPanel>("DictationPanel");
            status = new GameObject("Status", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            status.transform.SetParent(panel.transform, false);
            var hypothesis = new GameObject("Hypothesis", typeof(RectTransform)).AddComponent<TextMeshProUGUI>();
            hypothesis.transform.SetParent(panel.transform, false);
            SetField(panel, "_statusText", status);
            SetField(panel, "_hypothesisText", hypothesis);
            return panel;
        }

        static InputFieldSelectBehaviour MakeField(string text)
        {
            var go = new GameObject("CommentText", typeof(RectTransform));
            go.AddComponent<TMP_InputField>().text = text;
            // The field's text is kept so a test can check that failed dictation leaves it
            // unchanged.
            return go.AddComponent<InputFieldSelectBehaviour>();
        }

        [Fact]
        public void WithoutARecogniserDictationStopsAndTellsTheUserWhy()
        {
            var panel = MakePanel(out var status);
            var field = MakeField("Check the weld.");
            FrameLoop.Step();

            // the recogniser fails as it starts; the reason arrives with its completion a frame later
            panel.StartDictationForInputField(field);
            Assert.True(panel.gameObject.activeSelf);
            Assert.False(panel.IsDictating);
            Assert.Equal("Dictation is not available on this device.", status.text);

            // Three frames give the recogniser's completion, which arrives a frame after the
            // start, time to write its reason.
            FrameLoop.Run(3);
            Assert.False(panel.IsDictating);
            Assert.False(DictationManager.Instance.IsDictating);
            Assert.Contains("no speech recognizer or microphone", status.text);
            Assert.Equal("Check the weld.", field.text);

            // the user can try again: the same failure is reported again, not a stale state
            status.text = "";
            // The status was cleared first, so the check below passes only if this second attempt
            // writes the failure again.
            panel.StartDictationForInputField(field);
            FrameLoop.Run(3);
            Assert.Contains("no speech recognizer or microphone", status.text);

            panel.OnCloseButtonPressed();
            Assert.False(panel.gameObject.activeSelf);
            // Closing the panel also drops its target field.
            Assert.Null(panel.TargetInputField);
        }

        [Fact]
        public void APanelThatStartsDictatingClosesTheOneBefore()
        {
            var first = MakePanel(out _);
            var second = MakePanel(out _);
            var field = MakeField("");
            FrameLoop.Step();

            first.StartDictationForInputField(field);
            // Both panels target the same field; the second start closes the first panel.
            second.StartDictationForInputField(field);
            Assert.False(first.gameObject.activeSelf);
            Assert.False(first.IsDictating);
            Assert.True(second.gameObject.activeSelf);
            Assert.Same(second, DictationManager.Instance.CurrentPanel);

            // the closed panel stopping late does not stop the current panel's dictation
            first.StopDictation();
            // Both the first panel's own stop and a manager stop that names it must leave the
            // second panel's dictation running.
            DictationManager.Instance.StopDictationRecognizer(first);
            Assert.True(DictationManager.Instance.IsDictating);
            Assert.Same(second, DictationManager.Instance.CurrentPanel);
        }

        /// <summary>
        /// Expected joins: the phrase is trimmed; empty text gives the phrase alone; FullStop adds
        /// ". " after text with no ending mark, and after "Closed? " adds only the phrase; NewLine
        /// joins with "\n"; a blank phrase leaves the text as it was.
        /// </summary>
        [Theory]
        [InlineData("", " Open the valve ", TextJoinType.FullStop, "Open the valve")]
        [InlineData("Closed", "open it", TextJoinType.FullStop, "Closed. open it")]
        [InlineData("Closed? ", "open it", TextJoinType.FullStop, "Closed? open it")]
        [InlineData("Closed.", "open it", TextJoinType.NewLine, "Closed.\nopen it")]
        [InlineData("Closed.", "   ", TextJoinType.FullStop, "Closed.")]
        public void EachPhraseJoinsTheTextAsASentenceOrALine(string existing, string phrase, TextJoinType join, string expected)
        {
            Assert.Equal(expected, DictationPanel.JoinText(existing, phrase, join));
        }
    }
}
