/*
 * Singleton panel for the undo history. It starts minimised and is made available only in the
 * single-user visualisation and layouts modes and the two multi-user host modes. Awake registers
 * the instance. Start waits one frame, initialises and minimises the panel, subscribes to menu
 * mode changes and applies the current mode at once. OnDestroy clears the instance and
 * unsubscribes.
 */
using System.Collections;

namespace XR.UndoRedo
{
    public class UndoHistoryPanelBehaviour : BasePanelBehaviour
    {
        public static UndoHistoryPanelBehaviour Instance { get; private set; } 
        
        public void Close()
        {
            MinimisePanel();
        }
        
        private void OnMenuModeChanged(InteractionMenuMode newMenuMode)
        {
            SetPanelIsAvailable(newMenuMode == InteractionMenuMode.SingleUserVisualisation ||
                                newMenuMode == InteractionMenuMode.SingleUserLayouts ||
                                newMenuMode == InteractionMenuMode.MultiUserHost ||
                                newMenuMode == InteractionMenuMode.MultiUserHostLayouts);
        }

        private void Awake()
        {
            Instance = this;
        }

        private IEnumerator Start()
        {
            // Wait for the previous frame to finish so that we don't
            // update AnimateSizeBehaviour's initialState incorrectly.
            yield return null;

            InitialisePanel();
            MinimisePanel();
            
            InteractionMenuManager.Instance.MenuModeChanged += OnMenuModeChanged;
            // Applying the current mode straight after subscribing gives the panel the right
            // availability before any mode change fires.
            OnMenuModeChanged(InteractionMenuManager.Instance.InteractionMenuMode);
        }

        protected override void OnDestroy()
        {
            // The instance is cleared only if it still points here, so a newer panel that
            // registered in its own Awake is not cleared by an older one being destroyed.
            if (Instance == this)
            {
                Instance = null;
            }
            
            InteractionMenuManager.Instance.MenuModeChanged -= OnMenuModeChanged;
            base.OnDestroy();
        }
    }
}
