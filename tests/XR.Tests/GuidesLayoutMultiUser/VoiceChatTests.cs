/*
 * Builds the start-up and multi-user scenes around a local session server, a menu row wired as the
 * interaction menu prefab holds it, and an inactive Dissonance setup that the DissonanceManager is
 * given before it wakes. The test waits for the manager to switch that setup on, then checks that
 * voice chat runs without a microphone: the mic toggle is not interactable, turning it off and on
 * mutes and unmutes the comms, and disabling Dissonance leaves them muted and deafened.
 */
using System;
using System.Linq;
using Dissonance;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Xunit.Abstractions;

namespace XR.Tests.GuidesLayoutMultiUser
{
    /// <summary>Voice chat in a session (Dissonance): no microphone on this machine.</summary>
    public class VoiceChatTests : MultiUserSceneTest
    {
        public VoiceChatTests(ITestOutputHelper output) : base(output) { }

        /// <summary>The menu's miscellaneous row, with its microphone toggle, as the interaction menu prefab holds it.</summary>
        static MenuRowMiscellaneous MiscellaneousRow()
        {
            // Wired leaves the row inactive, and its references to the program's own components
            // become inactive child objects.
            var row = Wired<MenuRowMiscellaneous>(null);
            var selectables = GetField<RectTransform>(row, "_selectablesParent");
            // The row's toggles and buttons sit in its selectables container, each a control in a canvas group.
            foreach (var selectable in row.GetComponentsInChildren<InteractionMenuSelectable>(true))
            {
                selectable.transform.SetParent(selectables, false);
                selectable.gameObject.AddComponent<CanvasGroup>();
                // Toggles start on, so the microphone toggle begins in its enabled state.
                if (selectable is InteractionMenuToggle) selectable.gameObject.AddComponent<Toggle>().isOn = true;
                else selectable.gameObject.AddComponent<Button>();
            }
            row.Initialise();
            return row;
        }

        [Fact]
        public void VoiceChat_StartsOnceConnectedWithoutAMicrophoneAndTheMicToggleMutes()
        {
            var port = FreePort();
            BuildStartup(port);
            var row = MiscellaneousRow();
            StartSessionServer(port);
            BuildMultiUserScene();
            // Inactive, so the comms and the client do not start until the manager switches the
            // setup on, which is awaited below.
            var setup = Go("Dissonance setup", false);
            var comms = setup.AddComponent<DissonanceComms>();
            setup.AddComponent<DissonanceClient>();
            Add<DissonanceManager>(("dissonanceSetup", setup));

            Assert.True(RunUntil(() => setup.activeSelf, 5));
            Assert.True(Client.IsConnected);
            // One more frame after the setup is switched on, before the client's instance is read.
            FrameLoop.Step();
            var client = DissonanceClient.Instance;
            Assert.NotNull(client);
            Assert.False(client.HasMicrophone);
            Assert.False(row.EnableMicToggle.LinkedToggle.interactable);

            row.OnEnableMicToggleValueChanged(false);
            Assert.True(comms.IsMuted);
            row.OnEnableMicToggleValueChanged(true);
            Assert.False(comms.IsMuted);
            client.DisableDissonance();
            Assert.True(comms.IsMuted);
            Assert.True(comms.IsDeafened);
        }
    }
}
