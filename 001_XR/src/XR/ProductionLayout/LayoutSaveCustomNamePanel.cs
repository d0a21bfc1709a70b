/*
 * Adds a layout-exit flag to the save-under-new-name panel and hands it, together with the entered
 * name, to the caller's callback.
 */
using UnityEngine;

namespace XR.ProductionLayout
{
    public class LayoutSaveCustomNamePanel : BaseLayoutSaveCustomNamePanel
    {
        private bool _isForLayoutExit;

        private System.Action<string, bool> _saveAsNewCallback;

        public void Show(bool isForLayoutExit, System.Action<string, bool> saveAsNewCallback, bool forceSave = false, System.Action onCancel = null)
        {
            _isForLayoutExit = isForLayoutExit;
            _saveAsNewCallback = saveAsNewCallback;
            
            base.Show(forceSave, onCancel);
        }

        protected override void InvokeSaveAsNewCallback(string customName)
        {
            // Uses the callback stored by the latest Show, so Show must run before a save is
            // confirmed.
            _saveAsNewCallback.Invoke(customName, _isForLayoutExit);
        }
    }
}
