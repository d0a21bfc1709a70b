// Stand-in for Unity's UnityEngine.Video.VideoPlayer: it keeps its url, target texture and settings, but no
// video decoder is here, so a video never gets prepared: Prepare (and Play, which prepares first) reports the
// failure through errorReceived on the next frame, isPrepared and isPlaying stay false, and the clip's
// length, frame count, size and rate read 0, as Unity's do before preparation.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

#pragma warning disable CS0067 // raised once a video is prepared, which never happens without a decoder
        public event EventHandler prepareCompleted;
#pragma warning restore CS0067
        public event ErrorEventHandler errorReceived;

        public string url { get; set; } = "";
        public bool skipOnDrop { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public Texture texture => null;
        public float playbackSpeed { get; set; } = 1f;
        public bool isPrepared => false;
        public bool isPlaying => false;
        public ulong frameCount => 0;
        public float frameRate => 0f;
        public double length => 0.0;
        public uint width => 0;
        public uint height => 0;
        /// <summary>The frame shown: -1 while nothing is prepared; seeking is ignored until then.</summary>
        public long frame { get => -1; set { } }
        public double time { get => 0.0; set { } }

        bool m_ErrorPending;

        /// <summary>Would open and decode the url; there is no decoder, so errorReceived reports it a frame later.</summary>
        public void Prepare()
        {
            if (m_ErrorPending) return;
            m_ErrorPending = true;
            string message = string.IsNullOrEmpty(url)
                ? "VideoPlayer has no url to prepare"
                : System.IO.File.Exists(url) || !System.IO.Path.IsPathRooted(url)
                    ? "VideoPlayer cannot play url " + url + ": no video decoder is available"
                    : "VideoPlayer cannot play url " + url + ": Cannot read file.";
            FrameLoop.MainThreadSynchronizationContext.Post(_ =>
            {
                m_ErrorPending = false;
                Debug.LogWarning(message);
                errorReceived?.Invoke(this, message);
            }, null);
        }

        public void Play() => Prepare();
        public void Pause() { }
        public void Stop() { }
        public void StepForward() { }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
    }
}
