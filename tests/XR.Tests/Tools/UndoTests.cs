/*
 * Tests the process-wide undo manager both directly and through a history panel whose widgets are
 * wired by hand. A layout component under a ComponentManager is dragged with the manipulation
 * calls to record real moves, and the logging Step action shows the order in which undo and redo
 * reach each entry. The constructor resets the shared manager to an empty, active history, and
 * Dispose clears it again, along with the undo-all hook and the experience, so no test sees
 * another's state. Calls to the panel are not awaited; the tests advance a frame with
 * FrameLoop.Step before they check positions, labels or the log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using XR.Assembly;
using XR.External;
using XR.ProductionLayout;
using XR.UndoRedo;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>Undo, redo, undo all and roll back through the history panel and the undo manager.</summary>
    public class UndoTests : ToolPanelsTest
    {
        /// <summary>
        /// The one UndoManager instance, read when each test object is built; every test here works
        /// on that same object.
        /// </summary>
        readonly UndoManager _undo = UndoManager.Instance;

        public UndoTests()
        {
            // the undo manager is one for the process: each test starts from an empty, active history
            _undo.SetIsIgnoringActiveStateChanges(false);
            _undo.SetIsIgnoringMoveActions(false);
            _undo.Clear();
            // An active state is needed for undo and redo to run: with SetState(false), CanUndo is
            // false and UndoAsync does nothing, as the paused-history test shows.
            _undo.SetState(true);
        }

        /// <summary>
        /// UndoAllAction is reset here as well as cleared from the history, because tests set it to
        /// lambdas that capture their own lists, and the manager outlives the test.
        /// </summary>
        public override void Dispose()
        {
            _undo.Clear();
            _undo.UndoAllAction = null;
            ExperienceData.Experience = null;
            base.Dispose();
        }

        /// <summary>A layout with the component manager and one component placed at a position.</summary>
        static ComponentInstance LayoutComponent(int id, Vector3 position)
        {
            // The reset manager is set before SetActive(true), so the ComponentManager wakes with
            // it already wired.
            var manager = Make<ComponentManager>();
            SetField(manager, "_resetManager", manager.gameObject.AddComponent<ResetComponentManager>());
            manager.gameObject.SetActive(true);
            new GameObject("AssemblyDictionary").AddComponent<AssemblyDictionary>();

            var go = new GameObject("Press");
            go.transform.SetParent(manager.transform, false);
            go.transform.localPosition = position;
            var component = go.AddComponent<ComponentInstance>();
            // The same id goes to SetReferences and to the manager's AddComponent, which registers
            // the instance under that id.
            component.SetReferences(id, Guid.NewGuid(), null);
            manager.AddComponent(id, component);
            return component;
        }

        /// <summary>The user grabs the component, drags it to a position and lets go.</summary>
        static void Drag(ComponentInstance component, Vector3 to)
        {
            // ManipulationStart before the move and ManipulationEnd after it make one drag,
            // recorded as one Move entry unless moves are being ignored; undoing it puts back the
            // position held at ManipulationStart.
            component.ManipulationStart();
            component.transform.localPosition = to;
            component.ManipulationEnd();
        }

        /// <summary>
        /// References the tests read back from the panel: the buttons' interactable state, the
        /// short-description labels and the container that holds the history rows.
        /// </summary>
        sealed class Panel
        {
            public UndoHistoryPanelController Controller;
            public ButtonBehaviour Undo, Redo, UndoAll;
            public TMPro.TMP_Text UndoLabel, RedoLabel;
            public Transform Rows;
        }

        /// <summary>
        /// Every serialized field the controller reads is set before SetActive(true) at the end, so
        /// the panel wakes fully wired; the row prefab is its own object and not a child of Rows,
        /// so it never counts as a history row.
        /// </summary>
        static Panel HistoryPanel()
        {
            new GameObject("Icons").AddComponent<UndoActionIconManager>();
            var controller = Make<UndoHistoryPanelController>("UndoHistoryPanel");
            var p = new Panel { Controller = controller };
            p.Undo = Ui.Button(controller, "Undo");
            p.Redo = Ui.Button(controller, "Redo");
            p.UndoAll = Ui.Button(controller, "UndoAll");
            p.UndoLabel = Ui.Text(controller, "UndoLabel");
            p.RedoLabel = Ui.Text(controller, "RedoLabel");
            SetField(controller, "_undoButton", p.Undo);
            SetField(controller, "_redoButton", p.Redo);
            SetField(controller, "_undoAllButton", p.UndoAll);
            SetField(controller, "_undoActionIcon", Ui.Image(controller, "UndoIcon"));
            SetField(controller, "_redoActionIcon", Ui.Image(controller, "RedoIcon"));
            SetField(controller, "_undoShortDescription", p.UndoLabel);
            SetField(controller, "_redoShortDescription", p.RedoLabel);
            SetField(controller, "_undoDetailsLabel", Ui.Text(controller, "UndoDetails"));
            SetField(controller, "_redoDetailsLabel", Ui.Text(controller, "RedoDetails"));

            p.Rows = Ui.Child(controller, "Rows").transform;
            var row = Make<UndoHistoryRow>("RowPrefab");
            SetField(row, "_actionIcon", Ui.Image(row, "Icon"));
            SetField(row, "_actionDescription", Ui.Text(row, "Description"));
            SetField(row, "_highlightImage", Ui.Image(row, "Highlight"));
            SetField(controller, "_historyActionRowContainer", p.Rows);
            SetField(controller, "_historyRowPrefab", row);
            var scroll = Ui.Child(controller, "Scroll").AddComponent<ScrollRect>();
            SetField(controller, "_scrollView", scroll);
            controller.gameObject.SetActive(true);
            return p;
        }

        /// <summary>
        /// Inactive children of the row container are left out, so only the rows on show are
        /// counted.
        /// </summary>
        static List<UndoHistoryRow> ActiveRows(Panel p) =>
            p.Rows.Cast<Transform>().Select(t => t.GetComponent<UndoHistoryRow>()).Where(r => r.gameObject.activeSelf).ToList();

        [Fact]
        public void TheHistoryPanelUndoesRedoesAndRollsBackAComponentMove()
        {
            // Traced: start at (1,0,0), drag to (3,0,0) and then to (3,0,5); undo goes back to
            // (3,0,0) and redo forward to (3,0,5), and rewinding to the oldest row returns to
            // (1,0,0) with both moves waiting in the redo history.
            var component = LayoutComponent(4, new Vector3(1, 0, 0));
            var panel = HistoryPanel();
            Assert.Equal("<i>nothing to undo</i>", panel.UndoLabel.text);
            Assert.False(panel.Undo.interactable);

            Drag(component, new Vector3(3, 0, 0));
            Drag(component, new Vector3(3, 0, 5));
            Assert.Equal("Move", panel.UndoLabel.text);
            Assert.True(panel.Undo.interactable);
            Assert.True(panel.UndoAll.interactable);
            Assert.Equal(2, ActiveRows(panel).Count);

            // The async handler is not awaited; the frame step lets its continuation run before
            // the position is checked.
            panel.Controller.OnUndoButtonPressedAsync();
            FrameLoop.Step();
            Assert.Equal(new Vector3(3, 0, 0), component.transform.localPosition);
            Assert.Equal("Move", panel.RedoLabel.text);
            Assert.True(panel.Redo.interactable);

            panel.Controller.OnRedoButtonPressedAsync();
            FrameLoop.Step();
            Assert.Equal(new Vector3(3, 0, 5), component.transform.localPosition);
            Assert.False(panel.Redo.interactable);
            Assert.Equal("<i>nothing to redo</i>", panel.RedoLabel.text);

            // rewinding to the oldest row undoes it and the moves after it
            var rows = ActiveRows(panel);
            // Rows are listed newest first, so the last active row is the first drag.
            rows[rows.Count - 1].OnRewindButtonPressed();
            FrameLoop.Step();
            Assert.Equal(new Vector3(1, 0, 0), component.transform.localPosition);
            Assert.Equal("<i>nothing to undo</i>", panel.UndoLabel.text);
            Assert.True(panel.Redo.interactable);
            Assert.Equal(2, _undo.RedoHistory.Length);
            // Rewinding keeps both rows in the panel, as the entries are now redos and not gone.
            Assert.Equal(2, ActiveRows(panel).Count);
        }

        /// <summary>An action of some tool: it logs what is done to it.</summary>
        sealed class Step : IUndoAction
        {
            readonly List<string> _log;
            /// <summary>
            /// The large flag becomes IsConfirmationRequired, which makes the panel ask before
            /// undoing this entry; Undo and Redo only log and finish at once.
            /// </summary>
            public Step(string name, List<string> log, bool large = false) { ShortDescription = name; _log = log; IsConfirmationRequired = large; }
            public string ShortDescription { get; }
            public string DetailText => ShortDescription;
            public bool IsConfirmationRequired { get; }
            public Task Undo() { _log.Add("undo " + ShortDescription); return Task.CompletedTask; }
            public Task Redo() { _log.Add("redo " + ShortDescription); return Task.CompletedTask; }
        }

        [Fact]
        public void UndoAndRedoGoInReverseOrderAndANewActionDropsTheRedos()
        {
            var log = new List<string>();
            Step a = new Step("a", log), b = new Step("b", log), c = new Step("c", log);
            // Traced: with a, b and c added, undo reaches c then b, and redo brings back b; b is
            // then the next undo and c the next redo.
            _undo.Add(a); _undo.Add(b); _undo.Add(c);

            Await(_undo.UndoAsync());
            Await(_undo.UndoAsync());
            Await(_undo.RedoAsync());
            Assert.Equal(new[] { "undo c", "undo b", "redo b" }, log);
            Assert.Same(b, _undo.UndoAction);
            Assert.Same(c, _undo.RedoAction);

            var d = new Step("d", log);
            // A new action after an undo drops the waiting redo, c, so the history, newest first,
            // is d, b, a.
            _undo.Add(d);
            Assert.False(_undo.CanRedo);
            Assert.Equal(new IUndoAction[] { d, b, a }, _undo.UndoHistory);

            // a paused history keeps its entries but neither undoes nor redoes
            _undo.SetState(false);
            Assert.False(_undo.CanUndo);
            Await(_undo.UndoAsync());
            Assert.Same(d, _undo.UndoAction);
            // Still three log lines: the undo while paused reached no action.
            Assert.Equal(3, log.Count);
            _undo.SetState(true);
            Assert.True(_undo.CanUndo);
        }

        [Fact]
        public void RollingToAnEntryUndoesOrRedoesEverythingBetweenInOrder()
        {
            var log = new List<string>();
            var steps = "abcd".Select(n => new Step(n.ToString(), log)).ToArray();
            foreach (var s in steps) _undo.Add(s);

            // back: the entries down to and including the chosen one are undone newest first
            Await(_undo.RollToAction(steps[1]));
            Assert.Equal(new[] { "undo d", "undo c", "undo b" }, log);
            Assert.Same(steps[0], _undo.UndoAction);
            Assert.Same(steps[1], _undo.RedoAction);

            // forward: the entries up to and including the chosen one are redone oldest first
            log.Clear();
            Await(_undo.RollToAction(steps[3]));
            Assert.Equal(new[] { "redo b", "redo c", "redo d" }, log);
            Assert.Same(steps[3], _undo.UndoAction);
            Assert.False(_undo.CanRedo);

            // an entry that is not in the history changes nothing
            log.Clear();
            Await(_undo.RollToAction(new Step("x", log)));
            Assert.Empty(log);
            Assert.Same(steps[3], _undo.UndoAction);
        }

        [Fact]
        public void UndoAllResetsTheSceneOnceAndKeepsEveryEntryForRedo()
        {
            // in a layout the layout manager owns the reset of undo all
            ExperienceData.Experience = new Experience { Type = "ProductionLayout" };
            var resets = new List<Vector3>();
            // The hook records the position it gets, to show how often undo all resets the scene
            // and with what value.
            _undo.UndoAllAction = p => { resets.Add(p); return Task.CompletedTask; };
            var log = new List<string>();
            Step a = new Step("a", log), b = new Step("b", log);
            _undo.Add(a); _undo.Add(b);

            // Undo all calls no entry's own Undo (the log stays empty), resets the scene once with
            // Vector3.zero and moves every entry to redo, the oldest, a, first.
            Await(_undo.UndoAllAsync());
            Assert.Empty(log);
            Assert.Equal(new[] { Vector3.zero }, resets);
            Assert.False(_undo.CanUndo);
            Assert.Same(a, _undo.RedoAction);

            Await(_undo.RedoAsync());
            Await(_undo.RedoAsync());
            Assert.Equal(new[] { "redo a", "redo b" }, log);

            // with nothing to undo, undo all does not reset the scene
            Await(_undo.UndoAllAsync());
            Await(_undo.UndoAllAsync());
            // Two resets: the first undo all and the one after the two redos; the last call found
            // nothing to undo.
            Assert.Equal(2, resets.Count);
        }

        [Fact]
        public void UndoingALargeChangeAndUndoingAllAskTheUserFirst()
        {
            var menu = Menu();
            var dialog = Make<XR.ProductionLayout.QuestionDialogViewModel>("Question");
            var question = Ui.Text(dialog, "Question");
            SetField(dialog, "questionText", question);
            SetField(dialog, "yesButton", Ui.Child(dialog, "Yes"));
            SetField(dialog, "noButton", Ui.Child(dialog, "No"));
            SetField(dialog, "cancelButton", Ui.Child(dialog, "Cancel"));
            // The dialog is given to the menu object, which is where the panel's confirmation
            // question comes from.
            SetField(menu, "_questionDialogVM", dialog);
            var panel = HistoryPanel();
            ExperienceData.Experience = new Experience { Type = "ProductionLayout" };
            int resets = 0;
            _undo.UndoAllAction = p => { resets++; return Task.CompletedTask; };
            var log = new List<string>();
            _undo.Add(new Step("small", log));
            _undo.Add(new Step("Delete", log, large: true));

            // The dialog is already shown before any frame step, and no entry has been undone yet.
            panel.Controller.OnUndoButtonPressedAsync();
            Assert.True(dialog.gameObject.activeSelf);
            Assert.Equal("Undo Delete\nAre you sure that you want to undo changes to a large file?", question.text);
            Assert.Empty(log);
            // Answering No leaves the large entry as the next undo, as the label still reads
            // Delete.
            dialog.No();
            FrameLoop.Step();
            Assert.Empty(log);
            Assert.Equal("Delete", panel.UndoLabel.text);

            panel.Controller.OnUndoButtonPressedAsync();
            // Answering Yes undoes only the large entry, so the small one becomes the next undo.
            dialog.Yes();
            FrameLoop.Step();
            Assert.Equal(new[] { "undo Delete" }, log);
            Assert.Equal("small", panel.UndoLabel.text);

            // undo all always asks
            panel.Controller.OnUndoAllButtonPressed();
            Assert.StartsWith("Undo All", question.text);
            // The reset does not run until the user answers Yes.
            Assert.Equal(0, resets);
            dialog.Yes();
            FrameLoop.Step();
            Assert.Equal(1, resets);
            // After the confirmed undo all, the remaining entry has been moved to redo, so Undo is
            // disabled.
            Assert.False(panel.Undo.interactable);
            Assert.Equal("<i>nothing to undo</i>", panel.UndoLabel.text);
        }

        [Fact]
        public void MovesAreNotRecordedWhileTheyAreIgnored()
        {
            var component = LayoutComponent(7, Vector3.zero);
            // While moves are ignored, a full drag adds no entry.
            _undo.SetIsIgnoringMoveActions(true);
            Drag(component, Vector3.one);
            Assert.False(_undo.CanUndo);

            _undo.SetIsIgnoringMoveActions(false);
            Drag(component, Vector3.up);
            // Once moves are recorded again, the same drag adds a MoveAction described as Move.
            Assert.IsType<MoveAction>(_undo.UndoAction);
            Assert.Equal("Move", _undo.UndoAction.ShortDescription);
        }
    }
}
