/*
 * Exercises the media capture manager, which is built from three capturer templates kept under an
 * inactive parent. Screenshots and 360° images are rendered and handed back as textures through
 * OnImageRecorded. Video and audio recording have no encoder or microphone here, so they end with
 * an error flag and a message. Each request puts a capturer under the manager that later destroys
 * itself, so the manager's child count falls back to zero after a frame. Two more tests pass small
 * AudioClips through SaveWav and check the WAV header fields, the 16-bit sample values and the
 * trimming of leading silence.
 */
using System;
using System.IO;
using System.Text;
using UnityEngine;
using XR.MediaCapture;
using Xunit;

namespace XR.Tests.Tools
{
    /// <summary>
    /// Screenshots and 360° images, which the program renders itself, and video and audio recording, whose
    /// devices (the video encoder, the microphone) are not present here.
    /// </summary>
    public class MediaCaptureTests : ToolPanelsTest
    {
        /// <summary>The media capture manager with its capturer prefabs, as the core scene holds it.</summary>
        static MediaCaptureManager MediaCapture()
        {
            // Unity does not run the scripts of an inactive object, so keeping the parent inactive
            // stops the template capturers' Awake and Start from running.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);

            var image = new GameObject("ImageCapturer");
            image.transform.SetParent(prefabs.transform);
            var imageCapture = image.AddComponent<ImageCaptureManager>();
            // SetField writes private fields by name. If a field in the capturer classes is
            // renamed, this setup breaks at run time, and the compiler does not catch it.
            SetField(imageCapture, "_imageCapture", image.AddComponent<Evereal.VideoCapture.ImageCapture>());

            var video = new GameObject("VideoCapturer");
            video.transform.SetParent(prefabs.transform);
            var recorder = video.AddComponent<VideoRecorder>();
            SetField(recorder, "videoRecorderCamera", new GameObject("RecorderCamera"));
            SetField(recorder, "videoCapture", video.AddComponent<Evereal.VideoCapture.VideoCapture>());
            var videoCapture = video.AddComponent<VideoCaptureManager>();
            SetField(videoCapture, "_videoRecorder", recorder);

            var audio = new GameObject("AudioCapturer");
            audio.transform.SetParent(prefabs.transform);
            audio.AddComponent<AudioSource>();
            var audioCapture = audio.AddComponent<AudioCaptureManager>();
            SetField(audioCapture, "_audioRecorder", audio.AddComponent<AudioRecorder>());

            var manager = Make<MediaCaptureManager>();
            SetField(manager, "_imageRecorderPrefab", imageCapture);
            SetField(manager, "_videoRecorderPrefab", videoCapture);
            SetField(manager, "_audioRecorderPrefab", audioCapture);
            // The manager is activated only after all three template fields are set. One frame is
            // then stepped, so its start-up has run before the test uses it.
            manager.gameObject.SetActive(true);
            FrameLoop.Step();
            return manager;
        }

        [Fact]
        public void AScreenshotAndA360ImageAreRenderedAndHandedOnAsImages()
        {
            Player(Vector3.zero);
            var manager = MediaCapture();
            // Activation registers the manager with ApplicationManager, and the test checks that
            // by identity.
            Assert.Same(manager, ApplicationManager.Instance.MediaCaptureManager);

            Texture2D screenshot = null;
            // The argument scales the capture: on an 800×600 screen a factor of 2 gives 1600×1200.
            // The image arrives in a later frame, so RunUntil keeps stepping until the callback
            // has fired or its limit runs out.
            manager.RecordImage(2).OnImageRecorded += t => screenshot = t;
            Assert.True(RunUntil(() => screenshot != null, 2));
            // the screen at twice its size, copied through PNG into a texture of its own
            Assert.Equal(Screen.width * 2, screenshot.width);
            Assert.Equal(Screen.height * 2, screenshot.height);
            var png = screenshot.EncodeToPNG();
            // Encoding the texture back to PNG and checking its four-byte signature shows that it
            // holds readable pixels of its own.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);

            // a screenshot of a camera that draws into a texture of its own is that camera's view, at twice its size
            var camera = new GameObject("PreviewCamera").AddComponent<Camera>();
            // A 320×240 target at factor 2 gives 640×480. This shows that the camera's target
            // size, not the screen size, decides the dimensions.
            camera.targetTexture = new RenderTexture(320, 240, 24);
            Texture2D view = null;
            manager.RecordImage(2, camera).OnImageRecorded += t => view = t;
            Assert.True(RunUntil(() => view != null, 2));
            Assert.Equal(640, view.width);
            Assert.Equal(480, view.height);

            Texture2D panorama = null;
            manager.Record360Image().OnImageRecorded += t => panorama = t;
            Assert.True(RunUntil(() => panorama != null, 2));
            // The 360° image comes out at a fixed 4096×2048, a 2:1 ratio, whatever the screen size
            // is.
            Assert.Equal(4096, panorama.width);
            Assert.Equal(2048, panorama.height);

            // each capturer is used once and removes itself
            FrameLoop.Step();
            // Unity's Destroy takes effect at the end of a frame, so the step before this check is
            // what lets the child count reach 0.
            Assert.Equal(0, manager.transform.childCount);
        }

        [Fact]
        public void WithoutAnEncoderOrAMicrophoneRecordingsEndInAnError()
        {
            MainCamera();
            var manager = MediaCapture();

            var video = manager.RecordVideo(5f, 5f, true);
            string videoFile = null;
            video.OnVideoRecordedWithFilename += f => videoFile = f;
            // One step lets the recorder try to start. With no encoder it fails, and IsRecording
            // drops back to false.
            FrameLoop.Step();
            Assert.True(RunUntil(() => !video.IsRecording, 2));
            Assert.True(video.RecordingError);
            Assert.Equal("Failed To Start Recording", video.RecordingErrorMessage);
            // The filename callback never fires on a failed recording, and the manager's count of
            // active video recorders returns to 0.
            Assert.Null(videoFile);
            Assert.Equal(0, manager.NumberOfActiveVideoRecorders);

            var audio = manager.RecordAudio(10);
            byte[] wav = null;
            audio.OnAudioRecorded += (bytes, clip) => wav = bytes;
            // Unity's == reports a destroyed component as null, so this waits until the capturer
            // has destroyed itself. The asserts that follow rely on its C# fields still being
            // readable after that.
            Assert.True(RunUntil(() => audio == null, 2), "the audio capturer removes itself");
            Assert.True(audio.RecordingError);
            Assert.Equal("No Audio Recorded", audio.RecordingErrorMessage);
            Assert.Null(wav);

            // a panel (re)load clears capturers left over
            manager.ClearCurrentMediaCaptureManagers();
            FrameLoop.Step();
            Assert.Equal(0, manager.transform.childCount);
        }

        [Fact]
        public void RecordedAudioIsSavedAsA16BitWaveFile()
        {
            // Four mono samples at 8000 Hz.
            var clip = AudioClip.Create("Audio", 4, 1, 8000, false);
            clip.SetData(new[] { 0f, 0.5f, -0.5f, 1f }, 0);

            byte[] wav;
            using (var stream = (MemoryStream)SaveWav.ConvertToWAV(clip)) wav = stream.ToArray();
            // A 44-byte header plus 4 samples × 2 bytes gives 52 bytes.
            Assert.Equal(44 + 8, wav.Length);
            Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
            // The RIFF size counts everything after its own 8-byte chunk header: 52 − 8 = 44.
            Assert.Equal(wav.Length - 8, BitConverter.ToInt32(wav, 4));
            Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
            Assert.Equal(1, BitConverter.ToInt16(wav, 20));      // PCM
            Assert.Equal(1, BitConverter.ToInt16(wav, 22));      // mono
            Assert.Equal(8000, BitConverter.ToInt32(wav, 24));
            // Byte rate is 8000 Hz × 1 channel × 2 bytes = 16000. Block align at offset 32 is 1
            // channel × 2 bytes = 2.
            Assert.Equal(16000, BitConverter.ToInt32(wav, 28));  // bytes a second
            Assert.Equal(2, BitConverter.ToInt16(wav, 32));
            Assert.Equal(16, BitConverter.ToInt16(wav, 34));
            Assert.Equal("data", Encoding.ASCII.GetString(wav, 36, 4));
            Assert.Equal(8, BitConverter.ToInt32(wav, 40));
            // Each sample is multiplied by 32767 and the fraction dropped: 0.5 gives 16383.5 and
            // becomes 16383, 1 becomes 32767, and −0.5 becomes −16383.
            Assert.Equal(new short[] { 0, 16383, -16383, 32767 },
                new[] { BitConverter.ToInt16(wav, 44), BitConverter.ToInt16(wav, 46), BitConverter.ToInt16(wav, 48), BitConverter.ToInt16(wav, 50) });

            // the silence before the user speaks is cut; a silent recording leaves nothing
            var spoken = AudioClip.Create("Audio", 1000, 1, 44100, false);
            var samples = new float[1000];
            // Samples 0 to 299 stay zero and samples 300 to 999 are 0.2, well above the 0.005
            // threshold.
            for (int i = 300; i < 1000; i++) samples[i] = 0.2f;
            spoken.SetData(samples, 0);
            var trimmed = SaveWav.TrimSilence(spoken, 0.005f);
            var kept = new float[trimmed.samples];
            trimmed.GetData(kept, 0);
            // The kept clip starts at the first loud sample, index 300. That leaves 1000 − 300 =
            // 700 samples, the first of which is 0.2.
            Assert.Equal(700, kept.Length);
            Assert.Equal(0.2f, kept[0]);
            // A clip that never passes the threshold gives null, not an empty clip.
            Assert.Null(SaveWav.TrimSilence(AudioClip.Create("Audio", 1000, 1, 44100, false), 0.005f));
        }

        [Fact]
        public void A_stereo_recording_is_saved_with_both_channels_whole()
        {
            // Two stereo frames, interleaved left then right: (0.5, −0.5), then (1, 0).
            var clip = AudioClip.Create("Audio", 2, 2, 8000, false);
            clip.SetData(new[] { 0.5f, -0.5f, 1f, 0f }, 0);

            byte[] wav;
            using (var stream = (MemoryStream)SaveWav.ConvertToWAV(clip)) wav = stream.ToArray();
            Assert.Equal(44 + 8, wav.Length);
            Assert.Equal(2, BitConverter.ToInt16(wav, 22));      // stereo
            // The data size counts samples across both channels: 2 frames × 2 channels × 2 bytes =
            // 8.
            Assert.Equal(8, BitConverter.ToInt32(wav, 40));
            // The samples stay interleaved in their original order, each converted as in the mono
            // case, so neither channel is dropped or mixed into the other.
            Assert.Equal(new short[] { 16383, -16383, 32767, 0 },
                new[] { BitConverter.ToInt16(wav, 44), BitConverter.ToInt16(wav, 46), BitConverter.ToInt16(wav, 48), BitConverter.ToInt16(wav, 50) });
        }
    }
}
