using Dissonance;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;


namespace XR.Tests.SolreliaFeatures
{
    /// <summary>
    /// Voice chat comes up once the session connects; the hand menu's mic toggle mutes and unmutes. No
    /// microphone is present here: the toggle cannot be switched by the user.
    /// </summary>
    public class VoiceChatTests : EngineTest
    {
        readonly XRRig _rig;
        readonly MiscellaneousRow _misc;
        readonly NetworkManager _network;
        readonly GameObject _voiceSetup;
        readonly DissonanceMicrophonePickerPanel _picker;
        readonly GameObject _noMicrophones;

        public VoiceChatTests()
        {
            _rig = new XRRig();
            _rig.AddPointers().AddControllers();
            var menus = new HandMenuRig(_rig);
            _misc = new MiscellaneousRow(menus);
            // The overlay menu's microphone picker: its device list, level meter and "no microphone" notice.
            _picker = menus.Overlay.GetComponentInChildren<DissonanceMicrophonePickerPanel>(true);
            _noMicrophones = HandMenuRig.Child(_picker.gameObject, "No Microphones");
            SetField(_picker, "_noMicrophonesBlockingPanel", _noMicrophones);
            SetField(_picker, "_amplitudeIndicatorSlider", HandMenuRig.Child(_picker.gameObject, "Level").AddComponent<UnityEngine.UI.Slider>());
            _rig.Wake();
            menus.Wake();

            // The session scene: Netcode's manager, and the voice set-up that the Dissonance manager switches on.
            var networkObject = new GameObject("NetworkManager");
            _network = networkObject.AddComponent<NetworkManager>();
            _network.NetworkConfig.NetworkTransport = networkObject.AddComponent<UnityTransport>();
            _voiceSetup = new GameObject("Dissonance Setup");
            _voiceSetup.SetActive(false);
            _voiceSetup.AddComponent<DissonanceClient>();
            var voiceManager = Make<DissonanceManager>();
            SetField(voiceManager, "dissonanceSetup", _voiceSetup);
            voiceManager.gameObject.SetActive(true);
            FrameLoop.Run(2);
        }

        public override void Dispose()
        {
            _rig.Dispose();
            base.Dispose();
        }

        [Fact]
        public void VoiceStartsWithTheSession_MutedAsTheMicToggleSays_AndWithoutAMicrophoneTheToggleIsOff()
        {
            // The user chose to speak before joining.
            _misc.Row.SetMicrophoneEnabledStartState(true);
            FrameLoop.Run(5);
            Assert.False(_voiceSetup.activeSelf);
            Assert.Null(DissonanceClient.Instance);

            _network.StartHost();
            Assert.True(RunUntil(() => DissonanceClient.Instance != null && DissonanceClient.Instance.IsAvailable, 2));
            var voice = DissonanceClient.Instance;
            Assert.True(_voiceSetup.activeSelf);
            Assert.False(voice.DissonanceComms.IsMuted);

            // The microphone picker opens with only the default device, behind its "no microphone" notice.
            Assert.True(_picker.gameObject.activeSelf);
            Assert.True(_noMicrophones.activeSelf);
            var devices = (TMPro.TMP_Dropdown)typeof(DissonanceMicrophonePickerPanel).GetField("_devicesDropdown", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(_picker);
            Assert.Equal(new[] { "Default Device" }, devices.options.ConvertAll(o => o.text));
            _picker.OnDeviceDropdownValueChanged(0);
            Assert.True(string.IsNullOrEmpty(voice.DissonanceComms.MicrophoneName));

            // No microphone: the client says so and the mic toggle is disabled, so a click leaves it as it is.
            Assert.False(voice.HasMicrophone);
            Assert.False(_misc.Mic.LinkedToggle.interactable);
            ExecuteEvents.Execute(_misc.Mic.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler);
            Assert.True(_misc.Mic.LinkedToggle.isOn);
            Assert.False(voice.DissonanceComms.IsMuted);
        }

        [Fact]
        public void TheMicToggleMeansEnabled_OffMutes_AndARecordingPausesVoiceUntilItEnds()
        {
            _network.StartHost();
            Assert.True(RunUntil(() => DissonanceClient.Instance != null && DissonanceClient.Instance.IsAvailable, 2));
            var voice = DissonanceClient.Instance;

            _misc.Mic.SetToggleState(true);
            Assert.False(voice.IsMuted);
            _misc.Mic.SetToggleState(false);
            Assert.True(voice.IsMuted);
            _misc.Mic.SetToggleState(true);

            // A video recording takes voice off (capture stopped, muted, not listening) and gives it back.
            voice.DisableDissonance();
            Assert.True(voice.IsMuted);
            Assert.True(voice.DissonanceComms.IsDeafened);
            Assert.False(voice.DissonanceComms.MicrophoneCapture.IsRecording);
            voice.EnableDissonance();
            Assert.False(voice.DissonanceComms.IsDeafened);
        }
    }
}
