/*
 * Plays a guide without the user by acting as a StepTracker monitor that is registered while the
 * mode is on. Each LoadAStep starts a coroutine on GuidesManager that plays the actions handed in
 * through AddToActionsThisStep. It then moves on to the next step if ProgressTracker finds the
 * step complete. UnloadAStep and switching the mode off stop the coroutine and clear the collected
 * actions, so actions never carry over between steps. An incomplete step switches the mode off.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides.UI;
using UnityEngine;

namespace Tallafen.Guides.AutoPlayback
{
    /// <summary>
    /// Plays a guide by itself: on every step it performs the actions the step requires, media
    /// first, then selections, tools and ghosts, and moves on to the next step once they are done.
    /// The objects of a step hand their actions in while the step loads.
    /// </summary>
    public class AutoPlaybackManager : IStepMonitor
    {
        /// <summary>
        /// Pauses, in seconds: after each action, on media, and before the next step.
        /// </summary>
        private const float ACTION_DELAY = 1f;
        private const float MEDIA_DISPLAY_TIME = 3f;
        private const float STEP_END_DELAY = 2f;
        /// <summary>
        /// Longest wait for a tool or a move to finish before the action is completed directly.
        /// </summary>
        private const float ACTION_TIMEOUT = 10f;

        /// <summary>
        /// Order records when the action arrived, so sorting keeps the hand-in order among actions
        /// of the same type.
        /// </summary>
        private struct PlaybackAction
        {
            public AutoPlaybackActionType Type;
            public object Target;
            public int Order;
        }

        private static AutoPlaybackManager _instance;
        /// <summary>
        /// The manager is created on first access. It is a plain object, so its coroutines run on a
        /// borrowed MonoBehaviour.
        /// </summary>
        public static AutoPlaybackManager Instance => _instance ?? (_instance = new AutoPlaybackManager());

        public bool IsAutoPlaybackMode { get; private set; }
        public bool IsPlayingStep => _routine != null;
        public Action<bool> OnAutoPlaybackModeChanged;

        private readonly List<PlaybackAction> _actionsThisStep = new List<PlaybackAction>();
        private MonoBehaviour _runner;
        private Coroutine _routine;

        public void SetAutoPlaybackModeOn(bool on)
        {
            // A repeated value does nothing, so OnAutoPlaybackModeChanged fires only when the mode
            // really changes.
            if (on == IsAutoPlaybackMode)
            {
                return;
            }

            IsAutoPlaybackMode = on;
            if (on)
            {
                StepTracker.Instance.StartMonitoring(this);
            }
            else
            {
                StopPlayingStep();
                _actionsThisStep.Clear();
                if (StepTracker.Instance != null)
                {
                    StepTracker.Instance.StopMonitoring(this);
                }
            }
            OnAutoPlaybackModeChanged?.Invoke(on);
        }

        public void AddToActionsThisStep(GuidesGhost ghost) => AddAction(AutoPlaybackActionType.Ghost, ghost);
        public void AddToActionsThisStep(ToolActivator activator) => AddAction(AutoPlaybackActionType.Tool, activator);
        public void AddToActionsThisStep(IGuideSelectable selectable) => AddAction(AutoPlaybackActionType.Selection, selectable);
        public void AddToActionsThisStep(GuidesMediaItem mediaItem) => AddAction(AutoPlaybackActionType.Media, mediaItem);

        public void LoadAStep(Guid stepId)
        {
            StopPlayingStep();
            // Coroutines run on GuidesManager.Instance. If there is none, no routine starts and
            // the step is not played.
            _runner = GuidesManager.Instance;
            if (_runner != null)
            {
                _routine = _runner.StartCoroutine(PlayStep(stepId));
            }
        }

        public void UnloadAStep(Guid stepId)
        {
            StopPlayingStep();
            _actionsThisStep.Clear();
        }

        private void AddAction(AutoPlaybackActionType type, object target)
        {
            if (target == null)
            {
                return;
            }
            // A target handed in twice is kept once with its first type and order, even if the
            // second call gives another type.
            foreach (var action in _actionsThisStep)
            {
                if (ReferenceEquals(action.Target, target))
                {
                    return;
                }
            }
            // Order is the list size before adding, so three targets get the values 0, 1 and 2.
            _actionsThisStep.Add(new PlaybackAction { Type = type, Target = target, Order = _actionsThisStep.Count });
        }

        private void StopPlayingStep()
        {
            // StopCoroutine must be called on the same MonoBehaviour that started the routine.
            if (_routine != null && _runner != null)
            {
                _runner.StopCoroutine(_routine);
            }
            _routine = null;
        }

        private IEnumerator PlayStep(Guid stepId)
        {
            // The other monitors finish loading the step in the same frame.
            yield return null;

            // The sort works on a copy, so _actionsThisStep stays in arrival order. Actions added
            // after this copy are not played in this run.
            var actions = new List<PlaybackAction>(_actionsThisStep);
            // Actions sort by type in enum order, then by arrival. With the enum ordered as the
            // class summary lists, Ghost(0), Media(1), Tool(2) play as Media, Tool, Ghost.
            actions.Sort((a, b) => a.Type != b.Type ? a.Type.CompareTo(b.Type) : a.Order.CompareTo(b.Order));

            foreach (var action in actions)
            {
                // Every action, the first included, waits ACTION_DELAY first. A step with one
                // media item therefore takes 1 + 3 + 2 = 6 seconds before it advances.
                yield return new WaitForSeconds(ACTION_DELAY);
                switch (action.Type)
                {
                    case AutoPlaybackActionType.Media:
                        yield return new WaitForSeconds(MEDIA_DISPLAY_TIME);
                        break;
                    case AutoPlaybackActionType.Selection:
                        var selectable = (IGuideSelectable)action.Target;
                        // A selectable that is not required or cannot be selected now is skipped
                        // without any wait.
                        if (selectable.SelectionRequired && selectable.CanBeSelected)
                        {
                            selectable.Select();
                        }
                        break;
                    case AutoPlaybackActionType.Tool:
                        yield return UseTool((ToolActivator)action.Target);
                        break;
                    case AutoPlaybackActionType.Ghost:
                        yield return ReachGhost((GuidesGhost)action.Target);
                        break;
                }
                if (GuidesUI.StepPanel != null)
                {
                    GuidesUI.StepPanel.WriteActionsRequiredPanel();
                }
            }

            yield return new WaitForSeconds(STEP_END_DELAY);
            // _routine is cleared before the step is advanced, so IsPlayingStep is already false
            // when the next step loads.
            _routine = null;

            // During the waits, the mode may have been switched off or a different step made
            // current; in either case this run ends without advancing.
            if (!IsAutoPlaybackMode || StepTracker.Instance.CurrentStep != stepId)
            {
                yield break;
            }

            if (StepTracker.Instance.IsFinalStep)
            {
                GuidesUI.Instance.ShowGuideCompletePanel();
            }
            else
            {
                var progress = GuidesManager.Instance.ProgressTracker;
                // StepComplete is refreshed here before it is read.
                progress.CheckStepComplete();
                if (progress.StepComplete)
                {
                    StepTracker.Instance.NextStep();
                }
                else
                {
                    Debug.LogWarning("Auto playback stopped: the step's actions did not complete it.");
                    SetAutoPlaybackModeOn(false);
                }
            }
        }

        /// <summary>
        /// Equips the tool and lets the toolbox use it on the activator; a toolbox that plays no
        /// tool animation leaves the activator to be completed here.
        /// </summary>
        private IEnumerator UseTool(ToolActivator activator)
        {
            // An activator that is already activated needs no tool.
            if (activator == null || activator.HasBeenActivated)
            {
                yield break;
            }

            var toolbox = Toolbox.Instance;
            if (toolbox != null)
            {
                toolbox.EquipTool(ToolActivator.ToolFor(activator.Type));
                toolbox.UseToolForAutoPlayback(activator);
            }
            // One frame lets the toolbox start before the loop checks whether the activator is
            // animating.
            yield return null;

            float waited = 0f;
            // The wait ends on activation, after ACTION_TIMEOUT seconds of frame time, when no
            // tool is equipped, or when the activator turns active again.
            while (activator != null && !activator.HasBeenActivated && waited < ACTION_TIMEOUT && toolbox != null && toolbox.EquippedTool != null && IsToolAnimating(activator))
            {
                waited += Time.deltaTime;
                yield return null;
            }

            // The activator is completed directly if the tool did not complete it, whether the
            // wait timed out or no animation played.
            if (activator != null && !activator.HasBeenActivated)
            {
                activator.Activate(true);
            }

            if (toolbox != null)
            {
                // The tool is removed even after a direct activation, so the next action starts
                // with an empty hand.
                toolbox.RemoveEquippedTool();
            }
        }

        /// <summary>
        /// A tool animating on an activator switches the activator off first.
        /// </summary>
        private static bool IsToolAnimating(ToolActivator activator) => !activator.IsCurrentlyActive;

        /// <summary>
        /// Moves the ghost's object onto it, unless a tool or an earlier action already did.
        /// </summary>
        private IEnumerator ReachGhost(GuidesGhost ghost)
        {
            // An inactive ghost has already been reached, and a ghost with no Parent has no object
            // to move.
            if (ghost == null || !ghost.IsCurrentlyActive || ghost.Parent == null)
            {
                yield break;
            }

            // A ghost that is waiting on a linked activator is reached through that tool instead
            // of a direct move.
            if (ghost.HasLinkedActivatorPending)
            {
                yield return UseTool(ghost.LinkedActivator);
            }
            else
            {
                ghost.Parent.MoveToGhost(ghost);
            }

            float waited = 0f;
            // GhostParent makes a ghost inactive once it is reached. After ACTION_TIMEOUT, the
            // next action runs even if the ghost has not been reached.
            while (ghost != null && ghost.IsCurrentlyActive && waited < ACTION_TIMEOUT)
            {
                waited += Time.deltaTime;
                yield return null;
            }
        }
    }
}
