/*
 * Singleton undo manager that keeps a controller overlay in step with the undo history: the upper
 * state mirrors CanUndo and the lower state mirrors CanRedo. Activate must run first to fetch the
 * other controller from ControllerOverlayManager. Until then, or whenever that controller is null,
 * each override only forwards to the base class. Undo, redo and roll read the states after they
 * complete, while Add, Clear and UndoAllAsync set fixed values.
 */
using System;
using System.Threading.Tasks;

namespace XR.UndoRedo
{
    public class UndoManager : BaseUndoManager
    {
        /// <summary>
        /// Created at type initialisation. With the constructor private, this is the only instance.
        /// </summary>
        private static readonly UndoManager _instance = new UndoManager();

        public static UndoManager Instance => _instance;

        private ControllerOverlayViewModel _controller;

        private UndoManager()
        {
            // ignore
        }

        public override void Activate()
        {
            _controller = ControllerOverlayManager.OtherController;
            
            // The overlay is shown when there is no network client or the client is the presenter,
            // and hidden for any other client.
            if (MultiUserClient.BaseNetworkClientMain.Instance == null ||
                MultiUserClient.BaseNetworkClientMain.Instance != null && MultiUserClient.BaseNetworkClientMain.Instance.IsPresenter)
            {
                SetOverlayDisplay(true);
            }
            else
            {
                SetOverlayDisplay(false);
            }
        }

        public override void Add(IUndoAction undoAction)
        {
            base.Add(undoAction);
            
            if (_controller != null)
            {
                // After Add, upper is set on and lower off directly, without reading CanUndo or
                // CanRedo.
                _controller.SetUpperState(true);
                _controller.SetLowerState(false);
            }
        }

        public override void Clear()
        {
            if (_controller != null)
            {
                _controller.SetUpperState(false);
                _controller.SetLowerState(false);
                // The controller is updated before base.Clear runs, and the UndoRedo overlay data
                // set is switched off with the third argument true.
                _controller.SetOverlayDataSet("UndoRedo", false, true);
            }

            base.Clear();
        }

        public override async Task RedoAsync()
        {
            await base.RedoAsync();
            if (_controller != null)
            {
                // The states are read after the await, so they reflect the history once the redo
                // has finished.
                _controller.SetUpperState(CanUndo);
                _controller.SetLowerState(CanRedo);
            }  
        }

        public override async Task UndoAsync()
        {
            await base.UndoAsync();
            if (_controller != null)
            {
                _controller.SetUpperState(CanUndo);
                _controller.SetLowerState(CanRedo);
            }  
        }

        public override Task UndoAllAsync()
        {
            if (_controller != null)
            {
                // These values are set before the base call starts, and the method does not await
                // it, so they are not refreshed when the returned task finishes.
                _controller.SetUpperState(false);
                _controller.SetLowerState(true);
            }

            return base.UndoAllAsync();
        }

        public override async Task RollToAction(IUndoAction rollToAction)
        {
            await base.RollToAction(rollToAction);
            if (_controller != null)
            {
                _controller.SetUpperState(CanUndo);
                _controller.SetLowerState(CanRedo);
            }  
        }

        public override void SetState(bool isActive)
        {
            // The single-argument form always passes forceState as false.
            SetState(isActive, false);
        }

        public void SetState(bool isActive, bool forceState)
        {
            // When _isIgnoringActiveStateChanges is set or no controller exists, only
            // base.SetState runs.
            if (!_isIgnoringActiveStateChanges && _controller != null)
            {
                // Because && binds tighter than ||, this reads as (layout exists and is active) or
                // forceState.
                if (ProductionLayout.LayoutBehaviour.Instance != null && ProductionLayout.LayoutBehaviour.Instance.IsActive || forceState)
                {
                    _controller.SetOverlayDataSet("UndoRedo", isActive, forceState);
                }

                // Upper and lower are refreshed only on activation; deactivating leaves them as
                // they were.
                if (isActive)
                {
                    _controller.SetUpperState(CanUndo);
                    _controller.SetLowerState(CanRedo);
                }
            }
            
            base.SetState(isActive);
        }

        public void SetOverlayDisplay(bool state)
        {
            // Does nothing until Activate has found a controller.
            _controller?.SetOverlayDataSet("UndoRedo", state, false);
        }
    }
}
