/*
 * A GuidesBasePanel with fixed text for each progress message. In VR it is moved to the UI's spawn
 * position and marked closable before being shown. Instance is set on every Awake, so the most
 * recent panel wins, and it is cleared on destroy only if it still points here.
 */
using TMPro;
using UnityEngine;

namespace Tallafen.Guides.UI
{
    /// <summary>
    /// Tells the operator about their progress through the current step, e.g. that the step cannot
    /// be left yet because it is not complete.
    /// </summary>
    public class ProgressPanel : GuidesBasePanel
    {
        public enum MessageType
        {
            Incomplete
        }

        private const string INCOMPLETE_TITLE = "Step Incomplete";
        private const string INCOMPLETE_MESSAGE = "This step is not complete yet.\nFinish all of its tasks before moving on to the next step.";

        public static ProgressPanel Instance { get; private set; }

        [Header("Text elements")]
        [SerializeField] private TextMeshProUGUI _titleText;
        [SerializeField] private TextMeshProUGUI _messageText;

        public MessageType CurrentMessage { get; private set; }

        protected override void Awake()
        {
            base.Awake();
            Instance = this;
        }

        public void ShowPanel(MessageType messageType)
        {
            // Recorded before the texts, so CurrentMessage always names the message last shown.
            CurrentMessage = messageType;

            switch (messageType)
            {
                case MessageType.Incomplete:
                    _titleText.text = INCOMPLETE_TITLE;
                    _messageText.text = INCOMPLETE_MESSAGE;
                    break;
            }

            // Outside VR the panel keeps its current position.
            if (PlatformHandler.IsVR)
            {
                transform.position = GuidesUI.Instance.PanelSpawnPosition;
            }

            // Marked closable before the base ShowPanel() runs.
            _canBeClosed = true;
            ShowPanel();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
