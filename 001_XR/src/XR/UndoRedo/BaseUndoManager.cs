using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Solrelia.Minimap;
using UnityEngine;
using XR.MultiUserClient;
using XR.ProductionLayout;

namespace XR.UndoRedo
{
    /// <summary>
    /// Keeps two stacks of reversible actions: the undo stack's top is the most recent change, and
    /// the redo stack's top is the next change to reapply. Calling Undo moves an action from undo
    /// to redo, and calling Redo moves it back.
    /// </summary>
    public class BaseUndoManager : IUndoActionHandler
    {
        private readonly Stack<IUndoAction> _undoActions = new Stack<IUndoAction>();
        private readonly Stack<IUndoAction> _redoActions = new Stack<IUndoAction>();
        /// <summary>
        /// Caches scenery transforms by their '|'-separated hierarchy path, so the hierarchy walk
        /// happens only once per path while the entry stays alive.
        /// </summary>
        private readonly Dictionary<string, Transform> _sceneryTransforms = new Dictionary<string, Transform>();
        /// <summary>
        /// Caches component transforms by instance id. Entries are filled lazily from the component
        /// manager, and Clear empties them.
        /// </summary>
        private readonly Dictionary<int, Transform> _transforms = new Dictionary<int, Transform>();
        /// <summary>
        /// Both flags are false while the manager is inactive, even when the stacks hold actions.
        /// </summary>
        public bool CanRedo => _isActive && _redoActions.Count > 0;
        public bool CanUndo => _isActive && _undoActions.Count > 0;

        public bool IsIgnoringMoveActions => _isIgnoringMoveActions;

        /// <summary>
        /// The file size in bytes at or above which delete actions ask for confirmation before they
        /// are undone or redone.
        /// </summary>
        public const long LARGE_FILE_SIZE = 103833600L;

        private bool _isActive;
        protected bool _isIgnoringActiveStateChanges;
        private bool _isIgnoringMoveActions;

        public Action AdditionalUndoHandlingActions;
        public Action AdditionalRedoHandlingActions;
        public Action OnCompleteHandlingActions;
        public Func<Vector3, Task> UndoAllAction;

        public Action<bool> OnUndoStateChanged;
        public Action<bool> OnRedoStateChanged;
        public Action<string> OnUndoActionChanged;
        public Action<string> OnRedoActionChanged;

        public virtual void Activate()
        {
            SetState(true);
        }
        public IUndoAction UndoAction => _undoActions.TryPeek(out var action) ? action : null;
        public IUndoAction RedoAction => _redoActions.TryPeek(out var action) ? action : null;
        public IUndoAction[] UndoHistory => _undoActions.ToArray();
        public IUndoAction[] RedoHistory => _redoActions.ToArray();
        /// <summary>
        /// Only the top action matters here, because that is the one the next Undo or Redo would
        /// run.
        /// </summary>
        public bool IsConfirmRequiredForUndo => _undoActions.TryPeek(out var action) && action.IsConfirmationRequired;
        public bool IsConfirmRequiredForRedo => _redoActions.TryPeek(out var action) && action.IsConfirmationRequired;

        public virtual void Add(IUndoAction undoAction)
        {
            // move actions are not recorded while they are being ignored
            if (undoAction is BaseMoveAction && _isIgnoringMoveActions)
            {
                return;
            }

            // Recording a new action makes every pending redo invalid, so the redo stack is
            // cleared below.
            _undoActions.Push(undoAction);

            // The undo state event fires only on the change from empty to non-empty, not on every
            // push.
            if (_undoActions.Count == 1)
            {
                OnUndoStateChanged?.Invoke(true);
            }
            OnUndoActionChanged?.Invoke(undoAction.ShortDescription);

            if (_redoActions.Count > 0)
            {
                _redoActions.Clear();
                OnRedoStateChanged?.Invoke(false);
            }
        }
        public virtual void Clear()
        {
            // Records the counts before clearing so the state events fire only for stacks that
            // were actually non-empty.
            bool hadUndoActions = _undoActions.Count > 0;
            bool hadRedoActions = _redoActions.Count > 0;
            _undoActions.Clear();
            _redoActions.Clear();
            _transforms.Clear();
            _sceneryTransforms.Clear();

            if (hadUndoActions)
            {
                OnUndoStateChanged?.Invoke(false);
            }
            if (hadRedoActions)
            {
                OnRedoStateChanged?.Invoke(false);
            }
        }
        public Transform GetTransform(int instanceId)
        {
            // On a cache miss the component manager is asked once. If it also cannot find the id,
            // this logs a warning and returns null, so callers that chain GetComponent on the
            // result will throw.
            if (!_transforms.ContainsKey(instanceId))
            {
                SetComponentTransform(instanceId);
            }

            if (_transforms.ContainsKey(instanceId))
            {
                return _transforms[instanceId];
            }

            Debug.LogWarning($"[UndoManager] Failed to find component {instanceId}");
            return null;
        }

        public Transform GetTransform(string fullPath)
        {
            if (_sceneryTransforms.ContainsKey(fullPath))
            {
                // A destroyed Unity object compares equal to null, so a stale entry is dropped and
                // the path is resolved again.
                if (_sceneryTransforms[fullPath] != null)
                {
                    return _sceneryTransforms[fullPath];
                }
                _sceneryTransforms.Remove(fullPath);
            }

            // Path segments are looked up one level at a time from the component manager's root.
            // Any missing segment returns null without caching anything.
            var transform = BaseComponentManagerBase.Instance.transform;
            var transformSegments = fullPath.Split('|');
            foreach (var segment in transformSegments)
            {
                transform = transform.Find(segment);
                if (transform == null)
                {
                    return null;
                }
            }
            // transform found
            _sceneryTransforms.Add(fullPath, transform);

            return transform;
        }

        public Transform[] GetTransforms(int instanceId)
        {
            // Unlike GetTransform(int), this also refreshes an entry whose transform has been
            // destroyed. It returns either a one-element array or an empty one, never null.
            if (!_transforms.ContainsKey(instanceId) || _transforms[instanceId] == null)
            {
                SetComponentTransform(instanceId);
            }

            if (_transforms.ContainsKey(instanceId))
            {
                var positionerRoot = _transforms[instanceId];
                return new[] { positionerRoot };
            }
            else
            {
                return new Transform[0];
            }
        }

        public bool IsRedoAction(IUndoAction action)
        {
            return _redoActions.Contains(action);
        }
        public virtual async Task RedoAsync()
        {
            if (CanRedo)
            {
                // The hook runs before the pop, so it sees the stacks as they were before this
                // redo.
                AdditionalRedoHandlingActions?.Invoke();

                // The action is popped before Redo runs and is pushed onto the undo stack even if
                // Redo throws, so the stacks stay consistent with each other.
                IUndoAction undoAction = _redoActions.Pop();

                try
                {
                    await undoAction.Redo();
                }
                catch (Exception ex)
                {
                    // don't do anything, but catch errors in case manager is teared down during redo
                }

                _undoActions.Push(undoAction);

                if (_undoActions.Count == 1)
                {
                    OnUndoStateChanged?.Invoke(true);
                }
                OnUndoActionChanged?.Invoke(undoAction.ShortDescription);

                OnCompleteHandlingActions?.Invoke();

                if (_redoActions.TryPeek(out undoAction))
                {
                    OnRedoActionChanged?.Invoke(undoAction.ShortDescription);
                }
                else
                {
                    OnRedoStateChanged?.Invoke(false);
                }

                // Mirrors the step to other users only after the local stacks and UI have been
                // updated.
                MinimapManager.Instance?.UpdateMapRender();

                ApplicationManager.Instance.UndoActionListener?.Redo();
            }
        }

        public virtual void SetState(bool isActive)
        {
            // While ignoring is on, activation requests are dropped entirely rather than queued.
            if (_isIgnoringActiveStateChanges)
            {
                return;
            }

            if (_isActive != isActive)
            {
                _isActive = isActive;

                // Activating or deactivating flips CanUndo and CanRedo without changing the
                // stacks, so both states are re-announced.
                OnUndoStateChanged?.Invoke(CanUndo);
                OnRedoStateChanged?.Invoke(CanRedo);

                if (CanUndo)
                {
                    OnUndoActionChanged?.Invoke(_undoActions.Peek().ShortDescription);
                }
                if (CanRedo)
                {
                    OnRedoActionChanged?.Invoke(_redoActions.Peek().ShortDescription);
                }
            }
        }

        public void SetIsIgnoringActiveStateChanges(bool isIgnoring)
        {
            _isIgnoringActiveStateChanges = isIgnoring;
        }

        public void SetIsIgnoringMoveActions(bool isIgnoring)
        {
            _isIgnoringMoveActions = isIgnoring;
        }

        public void SetTransform(int instanceId, Transform transform)
        {
            if (_transforms.ContainsKey(instanceId))
            {
                _transforms[instanceId] = transform;
            }
            else
            {
                _transforms.Add(instanceId, transform);
            }
        }

        public void SetTransform(string fullPath, Transform transform)
        {
            if (_sceneryTransforms.ContainsKey(fullPath))
            {
                _sceneryTransforms[fullPath] = transform;
            }
            else
            {
                _sceneryTransforms.Add(fullPath, transform);
            }
        }

        public virtual async Task UndoAsync()
        {
            if (CanUndo)
            {
                AdditionalUndoHandlingActions?.Invoke();

                IUndoAction undoAction = _undoActions.Pop();

                try
                {
                    // Undoing a delete rebuilds the component, so this must finish before the
                    // replayed component changes below can find it.
                    await undoAction.Undo(); // do this first as it builds a new object
                }
                catch (Exception e)
                {
                    // don't do anything, but catch errors in case manager is teared down during undo
                }

                _redoActions.Push(undoAction);

                // if this is a delete action - also need to set up what redo should have done to the components
                if (undoAction is DeleteAction)
                {
                    // The rebuilt component comes back in its original added state. This replays
                    // the later changes that still apply to it, and it runs after the push so the
                    // redo stack already holds this action.
                    await RedoComponetChangesAsync(undoAction as DeleteAction);
                }

                if (_redoActions.Count == 1)
                {
                    OnRedoStateChanged?.Invoke(true);
                }
                OnRedoActionChanged?.Invoke(undoAction.ShortDescription);

                OnCompleteHandlingActions?.Invoke();

                if (_undoActions.TryPeek(out undoAction))
                {
                    OnUndoActionChanged?.Invoke(undoAction.ShortDescription);
                }
                else
                {
                    OnUndoStateChanged?.Invoke(false);
                }

                MinimapManager.Instance?.UpdateMapRender();

                ApplicationManager.Instance.UndoActionListener?.Undo();
            }
        }

        public async void UndoAll()
        {
            await UndoAllAsync();
        }

        /// <summary>
        /// Moves every action to the redo stack in one go without calling each action's Undo. The
        /// scene is reset through UndoAllAction instead. With 3 undo actions and 0 redo, the result
        /// is 0 undo, 3 redo, and the redo top is the oldest action.
        /// </summary>
        public virtual async Task UndoAllAsync()
        {
            if (CanUndo)
            {
                AdditionalUndoHandlingActions?.Invoke();

                var undoActions = _undoActions.Count;
                var hasRedoActions = _redoActions.Count > 0;
                IUndoAction lastUndoAction = null;
                for (int i = 0; i < undoActions; ++i)
                {
                    lastUndoAction = _undoActions.Pop();
                    _redoActions.Push(lastUndoAction);
                }

                Vector3 position = Vector3.zero;

                // Only visualisation mode restores a model position: the first position found
                // scanning from the redo top, or else the model's current local position.
                if (ApplicationManager.Instance.IsVisualisationMode)
                {
                    if (!TryFindOriginalPosition(out position))
                    {
                        position = UndoHelper.ModelTransform.localPosition;
                    }
                }
                await UndoAllAction(position);

                OnCompleteHandlingActions?.Invoke();

                OnUndoStateChanged?.Invoke(false);
                if (!hasRedoActions)
                {
                    OnRedoStateChanged?.Invoke(true);
                }
                // After the loop, lastUndoAction is the oldest action, which now sits on top of
                // the redo stack.
                OnRedoActionChanged?.Invoke(lastUndoAction.ShortDescription);

                MinimapManager.Instance?.UpdateMapRender();

                ApplicationManager.Instance.UndoActionListener?.UndoAll();
            }
        }

        /// <summary>
        /// Scans the undo stack from newest to oldest, stopping at the AddAction that created the
        /// deleted component, and collects the actions that reference it.
        /// </summary>
        private async Task RedoComponetChangesAsync(DeleteAction deleteAction)
        {
            // go thruogh undo / redo stack and reverse things that have happened since component was added. If they relate to this componnent, then redo
            var instanceId = deleteAction.InstanceId;

            var instanceActions = new Stack<IUndoAction>(); // store them in this stack, because they need to be reset in reverse order as they're build on top of each other and when we don't want to run them all
            bool hasFoundMeasureDeleteAllAction = false;
            bool hasFoundResetAllAction = false;

            if (_undoActions.Count > 0)
            {
                foreach (var action in _undoActions)
                {
                    // The cast assumes every AddAction implements
                    // IComponentInstanceReferenceUndoAction; an AddAction that did not would throw
                    // here.
                    if (action is AddAction && ((IComponentInstanceReferenceUndoAction)action).ReferencesComponent(instanceId))
                    {
                        // can stop here, because this means component was added at this time (and will have been removed by above delete action)
                        break;
                    }

                    // Any reset-all or delete-all found newer than an action means that action's
                    // effect was already wiped. Replaying it would target an instance that no
                    // longer exists.
                    if (action is MeasureDeleteAllAction)
                    {
                        hasFoundMeasureDeleteAllAction = true;
                    }

                    if (action is MaterialResetAllAction)
                    {
                        hasFoundResetAllAction = true;
                    }

                    if (action is IComponentInstanceReferenceUndoAction instanceAction && instanceAction.ReferencesComponent(instanceId))
                    {
                        // This dodgy code ensures we don't redo the individual actions after a mass delete.  This is due to the fact that they are reversed in reverse order
                        // and are "rebuilt" after the mass delete (which has happened before the delete of a component) so the delete is reversed prior
                        // to the modification and the deleted instances don't exist
                        if (hasFoundResetAllAction && action is MaterialChangeAction)
                        {
                            // skip over material change actions if the above hit a reset all materials
                            continue;
                        }
                        if (hasFoundMeasureDeleteAllAction && action is IUndoMeasureAction)
                        {
                            // skip over measure actions if the above hit a delete all measurements
                            continue;
                        }

                        // put on the stack, so it can be reset to reverse order
                        instanceActions.Push(action);
                    }
                }

                // The stack returns the collected actions oldest first, so each redo builds on the
                // previous one.
                while (instanceActions.Count > 0)
                {
                    try
                    {
                        await instanceActions.Pop().Redo();
                    }
                    catch (Exception e)
                    {
                        // don't do anything, but catch errors in case manager is teared down during redo
                    }
                }
            }
        }

        public virtual async Task RollToAction(IUndoAction rollToAction)
        {
            bool hadUndoActions = _undoActions.Count > 0;
            bool hadRedoActions = _redoActions.Count > 0;
            AdditionalUndoHandlingActions?.Invoke();

            IUndoAction undoAction;
            // The target action is also undone. The loop stops once the target has been moved to
            // the redo stack.
            if (hadUndoActions && _undoActions.Contains(rollToAction)) // test to see if it's on the undo stack
            {
                do
                {
                    undoAction = _undoActions.Pop();
                    _redoActions.Push(undoAction);

                    try
                    {
                        await undoAction.Undo(); // do this first as it builds a new object

                        ApplicationManager.Instance.UndoActionListener?.Undo();

                        // if this is a delete action - also need to set up what redo should have done to the components
                        if (undoAction is DeleteAction)
                        {
                            await RedoComponetChangesAsync(undoAction as DeleteAction);
                        }
                    }
                    catch (Exception e)
                    {
                        // don't do anything, but catch errors in case manager is teared down during undo
                    }

                    // This check stops the loop as soon as the target itself has been undone.
                    if (undoAction == rollToAction)
                    {
                        break;
                    }

                }
                while (undoAction != rollToAction);
            }
            else if (hadRedoActions && _redoActions.Contains(rollToAction)) // test to see if it's on the redo stack
            {
                // Redo runs up to and including the target, which ends up on top of the undo
                // stack.
                do
                {
                    undoAction = _redoActions.Pop();
                    _undoActions.Push(undoAction);
                    try
                    {
                        await undoAction.Redo(); // do this first as it builds a new object

                        ApplicationManager.Instance.UndoActionListener?.Redo();
                    }
                    catch (Exception e)
                    {
                        // don't do anything, but catch errors in case manager is teared down during undo
                    }
                }
                while (undoAction != rollToAction);
            }
            else
            {
                Debug.LogWarning($"[UndoManager] failed to find roll back action: {rollToAction}");
            }

            // UI events fire only on empty or non-empty changes measured against the counts taken
            // at the start.
            OnCompleteHandlingActions?.Invoke();

            // update UI
            if (_redoActions.TryPeek(out undoAction))
            {
                OnRedoActionChanged?.Invoke(undoAction.ShortDescription);
                if (!hadRedoActions)
                {
                    OnRedoStateChanged?.Invoke(true);
                }
            }
            else if (hadRedoActions)
            {
                OnRedoStateChanged?.Invoke(false);
            }
            if (_undoActions.TryPeek(out undoAction))
            {
                OnUndoActionChanged?.Invoke(undoAction.ShortDescription);
                if (!hadUndoActions)
                {
                    OnUndoStateChanged?.Invoke(true);
                }
            }
            else if (hadUndoActions)
            {
                OnUndoStateChanged?.Invoke(false);
            }

            MinimapManager.Instance?.UpdateMapRender();
        }

        /// <summary>
        /// Applies a remote user's change to the history only. Nothing is executed locally, and a
        /// non-redo Add still clears the redo stack.
        /// </summary>
        public void NetworkedAction(IUndoAction undoAction, bool isRedoAction)
        {
            if (!isRedoAction)
            {
                Add(undoAction);
            }
            else
            {
                AddToRedo(undoAction);
            }
        }

        /// <summary>
        /// Remote undo, redo and undo-all only move entries between the stacks. The scene change
        /// arrives separately over the network.
        /// </summary>
        public void NetworkedUndo()
        {
            if (_undoActions.Count > 0)
            {
                var undoAction = _undoActions.Pop();
                _redoActions.Push(undoAction);

                OnRedoActionChanged?.Invoke(undoAction.ShortDescription);

                if (_undoActions.TryPeek(out undoAction))
                {
                    OnUndoActionChanged?.Invoke(undoAction.ShortDescription);
                }
            }
            else
            {
                Debug.Log("[Undo] network Undo - nothing to undo! (undo=" + _undoActions.Count + ", redo=" + _redoActions.Count + ")");
            }
        }

        public void NetworkedRedo()
        {
            if (_redoActions.Count > 0)
            {
                var undoAction = _redoActions.Pop();
                _undoActions.Push(undoAction);

                OnUndoActionChanged?.Invoke(undoAction.ShortDescription);

                if (_redoActions.TryPeek(out undoAction))
                {
                    OnRedoActionChanged?.Invoke(undoAction.ShortDescription);
                }
            }
            else
            {
                Debug.Log("[Undo] network Redo - nothing to redo! (undo=" + _undoActions.Count + ", redo=" + _redoActions.Count + ")");
            }
        }

        public void NetworkedUndoAll()
        {
            int numUndoActions = _undoActions.Count;
            if (numUndoActions > 0)
            {
                IUndoAction undoAction = null;
                for (int i = 0; i < numUndoActions; ++i)
                {
                    undoAction = _undoActions.Pop();
                    _redoActions.Push(undoAction);
                }

                // undoAction is the oldest action moved, so it becomes the redo top. No state
                // events fire here.
                OnRedoActionChanged?.Invoke(undoAction.ShortDescription);
            }
        }

        private void SetComponentTransform(int instanceID)
        {
            var componentInstance = BaseComponentManagerBase.Instance.GetComponentForInstance(instanceID);
            if (componentInstance != null)
            {
                _transforms[instanceID] = componentInstance.transform;
            }
        }

        private void AddToRedo(IUndoAction undoAction)
        {
            _redoActions.Push(undoAction);

            OnRedoActionChanged?.Invoke(undoAction.ShortDescription);
        }

        /// <summary>
        /// Travel through the redo stack looking for the first action that holds an undo position.
        /// This will let us reset the model position, or default to the last saved position when we do UndoAll.
        /// </summary>
        private bool TryFindOriginalPosition(out Vector3 position)
        {
            foreach (var action in _redoActions)
            {
                if (action is IUndoPosition undoAction)
                {
                    position = undoAction.UndoPosition;
                    return true;
                }
            }
            position = Vector3.zero;
            return false;
        }
    }
}
