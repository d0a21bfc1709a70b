// Stand-in for Dissonance Voice Chat's DissonanceComms and VoicePlayerState: the voice chat component
// keeps its mute, deafen and microphone settings and its list of players (the local player, added when
// the component starts). There is no microphone and no peer here, so nobody ever speaks: IsSpeaking is
// false and Amplitude 0 for every player.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Dissonance.Audio.Capture;
using UnityEngine;

namespace Dissonance
{
    public class VoicePlayerState
    {
        internal VoicePlayerState(string name, bool isLocalPlayer)
        {
            Name = name;
            IsLocalPlayer = isLocalPlayer;
            IsConnected = true;
        }

        public string Name { get; }
        public bool IsLocalPlayer { get; }
        public bool IsConnected { get; internal set; }
        /// <summary>No audio reaches this stand-in, so no player is ever speaking.</summary>
        public bool IsSpeaking => false;
        /// <summary>The loudness of the current speech, 0 to 1: always 0 with no audio.</summary>
        public float Amplitude => 0f;
    }

    public class DissonanceComms : MonoBehaviour
    {
        string m_LocalPlayerName;
        string m_MicrophoneName;
        readonly List<VoicePlayerState> m_Players = new List<VoicePlayerState>();

        /// <summary>Stops the local microphone from being sent.</summary>
        public bool IsMuted { get; set; }
        /// <summary>Stops remote voices from being played.</summary>
        public bool IsDeafened { get; set; }
        public bool IsStarted { get; private set; }

        /// <summary>The capture device to use; null or empty means the system default.</summary>
        public string MicrophoneName
        {
            get => m_MicrophoneName;
            set
            {
                if (m_MicrophoneName == value) return;
                m_MicrophoneName = value;
                if (IsStarted) ResetMicrophoneCapture();
            }
        }

        /// <summary>The local player's id; a unique one is made at start if none was given.</summary>
        public string LocalPlayerName
        {
            get => m_LocalPlayerName;
            set
            {
                if (IsStarted) throw new InvalidOperationException("Cannot set the local player name once DissonanceComms has started");
                m_LocalPlayerName = value;
            }
        }

        /// <summary>The capture component in use once started (one on this GameObject, else a BasicMicrophoneCapture added to it).</summary>
        public IMicrophoneCapture MicrophoneCapture { get; private set; }

        public VoicePlayerState FindPlayer(string playerId) => m_Players.FirstOrDefault(p => p.Name == playerId);

        /// <summary>Stops and restarts the microphone capture with the current MicrophoneName.</summary>
        public void ResetMicrophoneCapture()
        {
            var capture = MicrophoneCapture;
            if (capture == null) return;
            if (capture.IsRecording) capture.StopCapture();
            capture.StartCapture(m_MicrophoneName);
        }

        void Start()
        {
            if (string.IsNullOrEmpty(m_LocalPlayerName)) m_LocalPlayerName = Guid.NewGuid().ToString();
            IsStarted = true;
            m_Players.Add(new VoicePlayerState(m_LocalPlayerName, true));
            MicrophoneCapture = GetComponent<IMicrophoneCapture>() ?? gameObject.AddComponent<BasicMicrophoneCapture>();
            MicrophoneCapture.StartCapture(m_MicrophoneName);
        }

        void OnDestroy()
        {
            foreach (var player in m_Players) player.IsConnected = false;
            m_Players.Clear();
            IsStarted = false;
        }
    }
}
