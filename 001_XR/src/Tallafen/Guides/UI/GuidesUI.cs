/*
 * Abstract root of the guides canvas that switches between the start, step and completion panels
 * and publishes its serialized panels as static properties. Awake copies the panels into the
 * statics and Start hides the whole canvas. Initialise then caches GuidesManager and shows the
 * start panel, which turns the canvas back on. Subclasses supply the panel spawn position, the
 * top-left anchor, exit handling and the singleton assignment, since Instance has a protected
 * setter and this class never sets it.
 */
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using XR.Animation;

namespace Tallafen.Guides.UI
{
    public abstract class GuidesUI : MonoBehaviour
    {
        [Header("General")]
        [SerializeField] protected CanvasGroup _guidesCanvasGroup;
        public abstract Vector3 PanelSpawnPosition { get; }
        public abstract RectTransform TopLeft { get; }

        [Header("Guides UI Components")]
        [SerializeField] private MediaPanel _mediaPanel;
        [SerializeField] private OutlinePanelViewModel _outlinePanelVM;
        [SerializeField] private StepPanel _stepPanel;
        [SerializeField] private AnimationInterfacePanel _animationInterfacePanel;
        [SerializeField] private GuideStartPanel _startPanel;
        [SerializeField] private GuideEndPanel _endPanel;
        [SerializeField] private SettingsPanel _settingsPanel;
        [SerializeField] private QuitGuidePanel _quitPanel;
        [SerializeField] private GuidesCommentsPanel _commentsPanel;
        [SerializeField] private LabelsPanel _labelsPanel;


        protected GuidesManager _guidesManager;

        public static GuidesUI Instance { get; protected set; }
        /// <summary>
        /// These statics are rewritten by every GuidesUI that wakes, so they point at the panels of
        /// the most recent one.
        /// </summary>
        public static StepPanel StepPanel { get; private set; }
        public static MediaPanel MediaPanel { get; private set; }
        public static OutlinePanelViewModel OutlinePanel { get; private set; }
        public static GuideStartPanel GuideStartPanel { get; private set; }
        public static GuideEndPanel GuideEndPanel { get; private set; }
        public static QuitGuidePanel QuitPanel { get; private set; }
        public static AnimationInterfacePanel AnimInterfacePanel { get; private set; }
        public static GuidesCommentsPanel CommentsPanel { get; private set; }
        public static LabelsPanel LabelsPanel { get; private set; }
        public static SettingsPanel SettingsPanel { get; private set; }

        #region Lifecycle Functions
        /// <summary>
        /// Subclass code that reads _guidesManager depends on this having run, because the field
        /// stays null until here.
        /// </summary>
        public virtual void Initialise()
        {
            _guidesManager = GuidesManager.Instance;

            ShowGuideStartPanel();
        }

        protected virtual void Awake()
        {
            SetPublicProperties();
        }

        protected virtual void Start()
        {
            InteractionMenuManager.Instance.SetInteractionMenuMode(InteractionMenuMode.SingleUserGuides);
            // Stays hidden until ShowGuideStartPanel turns it back on.
            _guidesCanvasGroup.gameObject.SetActive(false);
        }

        #endregion

        public abstract void OnExitGuides();

        #region Internal Functions
        /// <summary>
        /// Resets step progress first, then clears menus, the tether sphere and the outline before
        /// showing only the start panel. The outline is refreshed while still hidden, so the step
        /// list is current when a guide starts.
        /// </summary>
        public void ShowGuideStartPanel()
        {
            StepTracker.Instance.Reset();

            //Hide tooltip
            TooltipHandler.HideTooltip();

            // Hide Menu
            AuthorMenuManager.Instance.SetAuthorMenuActive(false);

            // Hide Sphere
            Tether.TetherSphere.Instance.SetTetherSphereActiveState(false);

            // Reset step list
            _outlinePanelVM.RefreshOutlinePanel();
            _outlinePanelVM.SetOutlinePanelActive(false);

            // Set new active panel
            _stepPanel.SetStepPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(false);
            _startPanel.SetStartPanelActive(true);
            
            _startPanel.HideProgressPanel();

            // Binds the next button to StepTracker.NextStep each time the start panel is shown, so
            // every new run starts with the button advancing steps.
            _stepPanel.SetNextStepButtonFunction(StepTracker.Instance.NextStep, "Next Step", true);

            _guidesCanvasGroup.gameObject.SetActive(true);
        }

        public void ShowGuideCompletePanel()
        {
            //Hide tooltip
            TooltipHandler.HideTooltip();

            // Unloads the current step before the end panel shows; the outline panel is left in
            // whatever state it was in.
            StepTracker.Instance.OnUnloadStep.Invoke(); // Should unload all steps
            Tether.TetherSphere.Instance.SetTetherSphereActiveState(false);

            _stepPanel.SetStepPanelActive(false);
            _startPanel.SetStartPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(true);
        }

        /// <summary>
        /// Completes synchronously and returns a task that has already finished.
        /// </summary>
        public Task StartGuide(GuidesManager.Mode mode)
        {
            HideAllPanels();

            _stepPanel.SetStepPanelActive(true);
            _outlinePanelVM.InitialiseOnGuideStart();

            return Task.CompletedTask;
        }

        /// <summary>
        /// Only the four panels are hidden; the canvas group itself stays active.
        /// </summary>
        private void HideAllPanels()
        {
            _stepPanel.SetStepPanelActive(false);
            _outlinePanelVM.SetOutlinePanelActive(false);
            _startPanel.SetStartPanelActive(false);
            _endPanel.SetGuideCompletePanelActive(false);
        }

        /// <summary>
        /// Called from Awake, so other components can reach the panels through the statics once
        /// Awake has run.
        /// </summary>
        private void SetPublicProperties()
        {
            MediaPanel = _mediaPanel;
            StepPanel = _stepPanel;
            OutlinePanel = _outlinePanelVM;
            GuideStartPanel = _startPanel;
            GuideEndPanel = _endPanel;
            QuitPanel = _quitPanel;
            AnimInterfacePanel = _animationInterfacePanel;
            CommentsPanel = _commentsPanel;
            LabelsPanel = _labelsPanel;
            SettingsPanel = _settingsPanel;
        }
        #endregion

    }
}
