using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// This class allows for playback functionality for use in the panoramic experience
/// </summary>
public class PanoramicVideoManager : MonoBehaviour
{
    /// <summary>
    /// Singleton field
    /// </summary>
    public static PanoramicVideoManager Instance;

    #region Objects

    public VideoPlayer PanoramicVideoPlayer { get { return _panoramicVideoPlayer; } }

    [SerializeField]
    private VideoPlayer _panoramicVideoPlayer;

    public Material VideoPlaybackMaterial { get { return _videoPlaybackMaterial; } }

    [SerializeField]
    private Material _videoPlaybackMaterial;

    [Header("Video Playback Components")]
    [SerializeField]
    private BasePanelBehaviour _videoPlaybackPanelBehaviour;

    public BasePanelBehaviour VideoPlaybackPanel { get { return _videoPlaybackPanelBehaviour; } }

    [SerializeField]
    private TMP_Text _videoName;

    [SerializeField]
    private TMP_Text _currentFrame;

    [SerializeField]
    private TMP_Text _lastFrame;

    [SerializeField]
    private Slider _scrubbingBar;
    #endregion

    #region States
    /// <summary>
    /// While true, Scrub is allowed to seek and Update stops copying the playback frame into the
    /// slider.
    /// </summary>
    private bool _isScrubbing;
    /// <summary>
    /// This gates RewindLoop. Clearing it stops the stepping but does not cancel the repeating
    /// invoke.
    /// </summary>
    private bool _rewind;
    private int _rewindSpeed = 1;
    /// <summary>
    /// Stays zero until the player reports a length, and Update keeps retrying SetVideoLength while
    /// it is zero.
    /// </summary>
    private float _videoLengthInSeconds;
    #endregion

    /// <summary>
    /// This method should be called to initiate the display of a video
    /// </summary>
    /// <param name="videoName">The name of the video to be displayed</param>
    public void Begin(string videoName)
    {
        _videoName.text = videoName;
        _currentFrame.text = "0";
        // frameCount can still be zero before the clip is prepared, so SetVideoLength sets the
        // maximum again.
        _scrubbingBar.maxValue = _panoramicVideoPlayer.frameCount;

        _videoPlaybackPanelBehaviour.InitialisePanel();

        // Releasing the target texture between Stop and Play discards its contents, so the
        // previous clip's last image is not left on the skybox.
        _panoramicVideoPlayer.Stop();
        _panoramicVideoPlayer.targetTexture.Release();
        _panoramicVideoPlayer.Play();

        RenderSettings.skybox = _videoPlaybackMaterial;
        SetVideoLength();
    }

    /// <summary>
    /// This method pauses the video playback
    /// </summary>
    public void Pause()
    {
        //Invoke pause on the panoramic video player
        _panoramicVideoPlayer.Pause();

        //Set this flag to false
        _rewind = false;
    }

    /// <summary>
    /// This method steps back a frame instead of playing the video
    /// </summary>
    public void StepBack()
    {
        //Checks if the previous frame exists
        if (_panoramicVideoPlayer.frame - 1 >= 0)
        {
            Pause();
            // Pause runs first so a running rewind loop does not move the frame straight back.
            _panoramicVideoPlayer.frame = _panoramicVideoPlayer.frame - 1;
        }
    }

    /// <summary>
    /// This method steps forward a frame instead of playing the video
    /// </summary>
    public void StepForward()
    {
        //Checks that the next frame exists
        if (_panoramicVideoPlayer.frame + 1 <= (long)_panoramicVideoPlayer.frameCount)
        {
            Pause();
            _panoramicVideoPlayer.frame = _panoramicVideoPlayer.frame + 1;
        }
    }

    /// <summary>
    /// This method begins playback of the video
    /// </summary>
    public void Play()
    {
        //Set this flag to false
        _rewind = false;

        //Call play on the video player
        _panoramicVideoPlayer.Play();
    }

    /// <summary>
    /// This method plays the video at normal speed
    /// </summary>
    public void Forward()
    {
        //Set the playback speed and call play
        _panoramicVideoPlayer.playbackSpeed = 1;
        // Play also clears _rewind, which halts a running RewindLoop.
        Play();
    }

    /// <summary>
    /// This method plays the video at double speed
    /// </summary>
    public void DoubleSpeedForward()
    {
        //Set the playback speed and call play
        _panoramicVideoPlayer.playbackSpeed = 2;
        // Play also clears _rewind, which halts a running RewindLoop.
        Play();
    }

    /// <summary>
    /// This method rewinds the video at normal speed
    /// </summary>
    public void Rewind()
    {
        //Cancel any previous rewind instance
        CancelInvoke("RewindLoop");

        //Call pause on the video player
        _panoramicVideoPlayer.Pause();

        //Set this flag to enable rewind
        _rewind = true;
        // The interval is one frame's duration divided by speed. At 30 fps, speed 1 steps every
        // 1/30 s, about 0.033 s.
        _rewindSpeed = 1;

        //Start rewind loop
        float rewindTime = 1f / _panoramicVideoPlayer.frameRate / _rewindSpeed;
        // InvokeRepeating and CancelInvoke find RewindLoop by its name string, so renaming the
        // method breaks rewind without a compile error.
        InvokeRepeating("RewindLoop", 0.0f, rewindTime);
    }

    /// <summary>
    ///  This method rewinds the video at double speed
    /// </summary>
    public void DoubleSpeedRewind()
    {
        //Cancel any previous rewind instnace
        CancelInvoke("RewindLoop");

        //Call pause on the video player
        _panoramicVideoPlayer.Pause();

        //Set this flag to enable rewind
        _rewind = true;
        // At 30 fps, speed 2 steps every 1/60 s, about 0.017 s, which doubles the rewind rate.
        _rewindSpeed = 2;

        //Start rewing loop
        float rewindTime = 1f / _panoramicVideoPlayer.frameRate / _rewindSpeed;
        InvokeRepeating("RewindLoop", 0.0f, rewindTime);
    }

    /// <summary>
    /// This method cycles back to the first frame of the video
    /// </summary>
    public void FirstFrame()
    {
        //Set this flag to false
        _rewind = false;

        //Call pause on the video player
        _panoramicVideoPlayer.time = 0d;
        // The player is paused after the seek, so PlayOneFrame below is needed to refresh the
        // shown image.
        _panoramicVideoPlayer.Pause();

        //In case the video was set to the last frame and pausde before loading
        //Start the coroutine to force a video update
        StartCoroutine(PlayOneFrame());
    }

    /// <summary>
    /// This method cycles to the last frame of the video
    /// </summary>
    public void LastFrame()
    {
        //Set the video time to the length and pause
        _panoramicVideoPlayer.time = _panoramicVideoPlayer.length;
        // The time is set to the full length before pausing, and no refresh coroutine follows,
        // unlike FirstFrame.
        _panoramicVideoPlayer.Pause();

        //Set this flag to false
        _rewind = false;
    }

    /// <summary>
    /// Jump to a specific frame of the video player
    /// </summary>
    /// <param name="value">Frame of the video being jumped to</param>
    public void Scrub(float value)
    {
        //Check if we are currently scrubbing
        if (_isScrubbing)
        {
            //Set the video frame to the value defined by this method
            _panoramicVideoPlayer.frame = (long)value;

            //Set this flag to false
            _rewind = false;
        }
    }

    /// <summary>
    /// This method starts the scrubbing process
    /// </summary>
    public void StartScrubbing()
    {
        // This must be set before slider changes reach Scrub, otherwise they are ignored.
        _isScrubbing = true;
    }

    /// <summary>
    /// This method stops the scrubbing process
    /// </summary>
    public void StopScrubbing()
    {
        _isScrubbing = false;
    }

    /// <summary>
    /// This method cycles backwards through the video frames 
    /// to fake a rewind functionality
    /// </summary>
    private void RewindLoop()
    {
        //Break if the rewind flag is not enabled
        if (_rewind == false)
            return;

        //Check if the previous frame exists and step back a frame
        if (_panoramicVideoPlayer.frame - 1 >= 0)
        {
            // The loop is throttled only by the invoke interval, one frame per tick.
            _panoramicVideoPlayer.frame--;
        }
        //Check if we are before the first meaningful frame and cycle back to the start
        if (_panoramicVideoPlayer.frame < 10)
        {
            // Frames below 10 snap to 0, so the rewind ends at the start rather than stepping
            // through the first ten. The invoke keeps running and just holds at frame 0 until
            // _rewind is cleared.
            _panoramicVideoPlayer.frame = 0;
        }
    }

    /// <summary>
    /// This method calculates the video's length and stores it in a variable
    /// </summary>
    private void SetVideoLength()
    {
        //Set the video length variable and convert to minutes
        _videoLengthInSeconds = (float)_panoramicVideoPlayer.length;
        // Integer division splits the length. For example, 125.4 s gives 2 minutes and 5.4 s,
        // shown as "02:05".
        int minutes = (int)_videoLengthInSeconds / 60;

        //Save the sub-seconds set to the last frame text element
        float subSeconds = _videoLengthInSeconds - (minutes * 60);
        _lastFrame.text = $"{minutes.ToString("00")}:{subSeconds.ToString("00")}";

        //Set max value on scrubbing bar to match video length
        _scrubbingBar.maxValue = _panoramicVideoPlayer.frameCount;
    }

    /// <summary>
    /// This method can be handled as a coroutine and plays
    /// and pauses to force the video texture to update
    /// </summary>
    /// <returns>Wait for seconds</returns>
    private IEnumerator PlayOneFrame()
    {
        _panoramicVideoPlayer.Play();
        // A 0.2 s play window lets at least one decoded frame reach the texture before pausing.
        yield return new WaitForSeconds(0.2f);
        _panoramicVideoPlayer.Pause();
    }

    private void Awake()
    {
        // The last instance to wake replaces any earlier one.
        Instance = this;
    }

    private void OnDestroy()
    {
        // The playback panel is a separate object, so it is destroyed here along with this
        // manager.
        Destroy(_videoPlaybackPanelBehaviour.gameObject);
    }

    private void Update()
    {
        // Length is often zero at Begin, so this retries every frame until the player reports it.
        if (_videoLengthInSeconds == 0)
            SetVideoLength();

        //Get the current frame being played back as a timestamp
        int minutes = (int)_panoramicVideoPlayer.time / 60;
        float subSeconds = (float)_panoramicVideoPlayer.time - (minutes * 60);
        // Despite the field name, this shows elapsed time as mm:ss, not a frame number.
        _currentFrame.text = $"{minutes.ToString("00")}:{subSeconds.ToString("00")}";

        // Skipped while scrubbing so the user's slider position is not overwritten every frame.
        if (_isScrubbing == false)
            _scrubbingBar.value = _panoramicVideoPlayer.frame;
    }
}
