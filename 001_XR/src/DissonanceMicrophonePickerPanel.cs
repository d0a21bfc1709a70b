/*
 * Drives the microphone settings panel: a dropdown of capture devices, an amplitude meter for the
 * local speaker, and a blocking panel shown when no device exists. Initialise must run once before
 * use; it registers the singleton, hides the panel and subscribes to overlay menu changes. A
 * DissonanceClient then links itself in. After that, the device list is refreshed on enable, when
 * the overlay menu opens and on each client poll, and dropdown picks are passed back through
 * SetMicrophone.
 */
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Dissonance;

public class DissonanceMicrophonePickerPanel : MonoBehaviour
{
    public static DissonanceMicrophonePickerPanel Instance { get; private set; }

    [SerializeField] private TMP_Dropdown _devicesDropdown;
    [SerializeField] private Slider _amplitudeIndicatorSlider;
    [SerializeField] private GameObject _noMicrophonesBlockingPanel;

    private DissonanceClient _linkedDissonanceClient;
    private VoicePlayerState _localVoicePlayerState;

    private List<string> _availableMicDevices = new List<string>();

    [SerializeField]
    private float _voiceIntensity = 0f;

    private bool _hasInitialised;

    public void Initialise()
    {
        if (!_hasInitialised)
        {
            Instance = this;
            _devicesDropdown.ClearOptions();
            SetEnabledState(false);
            
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged += OnOverlayMenuActiveStateChanged;

            _hasInitialised = true;
        }
    }

    public void LinkDissonanceClient(DissonanceClient dissonanceClient)
    {
        _linkedDissonanceClient = dissonanceClient;
    }

    public void SetEnabledState(bool enabled)
    {
        // The panel only shows once a client is linked; without one, a request to enable still
        // hides it.
        if (enabled && _linkedDissonanceClient != null)
        {
            GetAvailableMicrophones();
            gameObject.SetActive(true);
        }
        else
        {
            gameObject.SetActive(false);
        }
    }

    public void OnOverlayMenuActiveStateChanged(bool overlayMenuActive)
    {
        if (overlayMenuActive && _linkedDissonanceClient != null)
        {
            GetAvailableMicrophones();
        }
    }

    public void OnDeviceDropdownValueChanged(int value)
    {
        if (_linkedDissonanceClient != null)
        {
            string deviceName = string.Empty;
            // Index 0 is the inserted default entry and maps to an empty device name. Higher
            // indices send the listed device name.
            if (value > 0)
            {
                deviceName = _devicesDropdown.options[value].text;
            }
            _linkedDissonanceClient.SetMicrophone(deviceName);
        }
    }

    private void GetAvailableMicrophones()
    {
        if (_linkedDissonanceClient == null)
        {
            Debug.LogError("No Linked Dissonance Client when attempting GetAvailableMicrophones");
            return;
        }

        if (_availableMicDevices == null)
        {
            _availableMicDevices = new List<string>();
        }

        var newMicDevices = Microphone.devices.ToList();
        _noMicrophonesBlockingPanel.SetActive(newMicDevices.Count < 1);

        // The default entry sits at index 0, so with two devices the dropdown holds three options
        // and device names start at index 1.
        newMicDevices.Insert(0, "Default Device");
        
        // Options are rebuilt only when the count differs, so a poll with an unchanged count
        // leaves the dropdown and its selection untouched.
        if (_availableMicDevices.Count != newMicDevices.Count)
        {
            _devicesDropdown.ClearOptions();
            _devicesDropdown.AddOptions(newMicDevices);
            _availableMicDevices = newMicDevices;

            if (_availableMicDevices.Contains(_linkedDissonanceClient.DissonanceComms.MicrophoneName))
            {
                _devicesDropdown.SetValueWithoutNotify(_availableMicDevices.IndexOf(_linkedDissonanceClient.DissonanceComms.MicrophoneName));
            }
        }
    }

    public void ClientMicPoll()
    {
        GetAvailableMicrophones();
    }

    void Update()
    {
        if (_linkedDissonanceClient != null && gameObject.activeInHierarchy)
        {
            // The local player's state is looked up each frame until found, then cached.
            if (_localVoicePlayerState == null)
            {
                _localVoicePlayerState = _linkedDissonanceClient.DissonanceComms.FindPlayer(_linkedDissonanceClient.DissonanceComms.LocalPlayerName);
            }

            if (_localVoicePlayerState != null)
            {
                if (_localVoicePlayerState.IsSpeaking)
                {
                    // While speaking, the meter follows the amplitude but falls at most one unit
                    // per second. At 0.8, with amplitude 0.3 and a 0.1 second frame, it shows
                    // max(0.3, 0.7) = 0.7.
                    _voiceIntensity = Mathf.Max(Mathf.Clamp(_localVoicePlayerState.Amplitude, 0f, 1f), _voiceIntensity - Time.deltaTime);                    
                }
                else
                {
                    // When silent, it falls twice as fast and stays within 0 to 1, so 0.8 becomes
                    // 0.6 after a 0.1 second frame.
                    _voiceIntensity = Mathf.Clamp(_voiceIntensity - (Time.deltaTime * 2f), 0f, 1f);
                }

                _amplitudeIndicatorSlider.value = _voiceIntensity;
            }
        }
    }

    private void OnDestroy()
    {
        if (OverlayMenuManager.Instance != null)
        {
            OverlayMenuManager.Instance.OverlayMenuActiveStateChanged -= OnOverlayMenuActiveStateChanged;
        }
    }
}
