/*
 * Wraps the DissonanceComms component on the same object as a single static Instance that other
 * code uses to pick, mute and deafen the microphone. Awake registers the instance, mirrors the
 * menu's enable-mic toggle into the mute state and links the picker panel if one exists. Start
 * marks chat available and sets HasMicrophone from the device list. Update then polls
 * Microphone.devices every _micPollTime seconds, updates the mic toggle when devices appear or
 * vanish, and asks the picker panel to refresh. DisableDissonance and EnableDissonance turn
 * capture, muting and listening off and on, and OnDestroy hides the picker panel.
 */
using UnityEngine;
using Dissonance;

[RequireComponent(typeof(DissonanceComms))]
public class DissonanceClient : MonoBehaviour
{
    public static DissonanceClient Instance { get; private set; }

    [SerializeField]
    private float _micPollTime = 1f;

    private float _timeSinceLastMicPoll = 0f;
    
    private DissonanceComms _dissonanceComms;
    /// <summary>
    /// Fetched lazily with GetComponent on first read. The setters below check this property first,
    /// which fills _dissonanceComms before they write to the field directly.
    /// </summary>
    public DissonanceComms DissonanceComms
    {
        get
        {
            if (_dissonanceComms == null)
            {
                _dissonanceComms = GetComponent<DissonanceComms>();
            }
            return _dissonanceComms;
        }
    }

    public bool IsAvailable { get; private set; }
    public bool HasMicrophone { get; private set; }
    /// <summary>
    /// Reads the backing field rather than the property, so it reports muted until DissonanceComms
    /// has been read at least once.
    /// </summary>
    public bool IsMuted => _dissonanceComms == null || _dissonanceComms.IsMuted;

    private Solrelia.InteractionMenu.InteractionMenuToggle _enableMicToggle;

    public void SetMicrophone(string microphoneName)
    {
        if (DissonanceComms != null)
        {
            Debug.Log($"{nameof(DissonanceClient)}: {nameof(_dissonanceComms.MicrophoneName)} = {microphoneName}");
            _dissonanceComms.MicrophoneName = microphoneName;
        }
    }

    public void SetMicrophoneMuted(bool isMuted)
    {
        if (DissonanceComms != null)
        {
            Debug.Log($"{nameof(DissonanceClient)}: {nameof(_dissonanceComms.IsMuted)}={isMuted}");
            _dissonanceComms.IsMuted = isMuted;
        }
    }

    public void SetIsListening(bool isListening)
    {
        if (DissonanceComms != null)
        {
            Debug.Log($"{nameof(DissonanceClient)}: {nameof(_dissonanceComms.IsDeafened)}={!isListening}");
            // the naming of this variable is confusing
            // "deafened" == true => we are not able to hear anyone else => we are not listening
            _dissonanceComms.IsDeafened = !isListening;
        }
    } 

    /// <summary>
    /// Greys out the enable-mic toggle when no device is present. If that toggle is the row's
    /// current quick action, the quick action is reset as well.
    /// </summary>
    public void SetHasMicrophone(bool hasMicrophone)
    {
        if (DissonanceComms != null)
        {
            HasMicrophone = hasMicrophone;
            _enableMicToggle.SetInteractable(hasMicrophone);

            if (!hasMicrophone && _enableMicToggle.LinkedMenuRow.LinkedQuickSelectable.CurrentLinkedQuickSelectable == _enableMicToggle)
            {
                _enableMicToggle.LinkedMenuRow.ResetQuickAction();
                _enableMicToggle.SetInteractable(false);
            }
        }
    }

    public void DisableDissonance()
    {
        var microphoneCapture = GetComponent<Dissonance.Audio.Capture.BasicMicrophoneCapture>();
        if (microphoneCapture.IsRecording)
        {
            microphoneCapture.StopCapture();
        }

        if (!IsMuted)
        {
            SetMicrophoneMuted(true);
        }

        SetIsListening(false);
    }

    public void EnableDissonance()
    {
        SetIsListening(true);
        DissonanceComms.ResetMicrophoneCapture();
        if (DissonanceMicrophonePickerPanel.Instance != null)
        {
            DissonanceMicrophonePickerPanel.Instance.LinkDissonanceClient(this);
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(true);
        }

        InitialiseChat();
    }

    private void InitialiseChat()
    {
        IsAvailable = true;
    }

    private void Awake()
    {
        Instance = this;

        // Reads the toggle from the menu row singleton, so MenuRowMiscellaneous.Instance must
        // exist before this Awake runs.
        _enableMicToggle = Solrelia.InteractionMenu.MenuRowMiscellaneous.Instance.EnableMicToggle;
        // Mute dissonance comms based on whether the mic toggle is enabled, but only if it has been initialized already.
        if (DissonanceComms != null)
        {
            DissonanceComms.IsMuted = !_enableMicToggle.LinkedToggle.isOn;
        }
        if (DissonanceMicrophonePickerPanel.Instance != null)
        {
            DissonanceMicrophonePickerPanel.Instance.LinkDissonanceClient(this);
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(true);
        }
    }

    private void Start()
    {
        InitialiseChat();
        SetHasMicrophone(Microphone.devices.Length > 0);
    }

    private void Update()
    {
        // Accumulates frame time. The timer is reset to zero after a poll, so any overshoot past
        // _micPollTime is dropped rather than carried over.
        _timeSinceLastMicPoll += Time.deltaTime;
        if (_timeSinceLastMicPoll > _micPollTime)
        {
            bool devicesAvailable = Microphone.devices.Length > 0;
            if (HasMicrophone != devicesAvailable)
            {
                SetHasMicrophone(devicesAvailable);
            }
            
            if (DissonanceMicrophonePickerPanel.Instance != null)
            {
                DissonanceMicrophonePickerPanel.Instance.ClientMicPoll();
            }

            _timeSinceLastMicPoll = 0f;
        }
    }

    private void OnDestroy()
    {
        if (DissonanceMicrophonePickerPanel.Instance != null)
        {
            DissonanceMicrophonePickerPanel.Instance.SetEnabledState(false);
        }
        Instance = null;        
    }
}
