// Stand-in for Evereal VideoCapture's core (Evereal.VideoCapture.VideoCapture): a video capture of a camera. It
// is compiled into the project with the interfaces it implements (see CaptureBase.cs). With no encoder (the
// FFmpeg library) there is nothing to record with: StartCapture raises OnError with FFMPEG_NOT_FOUND (or
// CAPTURE_ALREADY_IN_PROGRESS while one runs) and returns false; the encoder callbacks complete or fail a
// capture as the asset does.
using UnityEngine;

namespace Evereal.VideoCapture
{
	public class VideoCapture : CaptureBase, IVideoCapture
	{
		public bool captureAudio = true;
		public bool captureMicrophone;
		public int bitrate = 2000;
		public int frameRate = 30;
		public EncoderPreset encoderPreset = EncoderPreset.H264_MP4;

		/// <summary>The encoder on this object; none is present.</summary>
		public EncoderBase GetEncoder()
		{
			return GetComponent<EncoderBase>();
		}

		public override bool StartCapture()
		{
			if (_status != CaptureStatus.READY)
			{
				OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.CAPTURE_ALREADY_IN_PROGRESS));
				return false;
			}
			EncoderBase encoder = GetEncoder();
			if (encoder == null)
			{
				Debug.LogWarning("VideoCapture: no video encoder (FFmpeg) is available, nothing is recorded.");
				OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.FFMPEG_NOT_FOUND));
				return false;
			}
			encoder.captureType = EncoderCaptureType.VOD;
			encoder.outputFrameWidth = frameWidth;
			encoder.outputFrameHeight = frameHeight;
			if (!encoder.StartCapture())
			{
				OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.VIDEO_CAPTURE_START_FAILED));
				return false;
			}
			_status = CaptureStatus.STARTED;
			return true;
		}

		/// <summary>Asks the encoder to finish; the capture is pending until it reports back.</summary>
		public override bool StopCapture()
		{
			if (_status != CaptureStatus.STARTED) return false;
			EncoderBase encoder = GetEncoder();
			_status = CaptureStatus.STOPPED;
			if (encoder != null && encoder.StopCapture()) _status = CaptureStatus.PENDING;
			else _status = CaptureStatus.READY;
			return true;
		}

		public override bool CancelCapture()
		{
			if (_status != CaptureStatus.STARTED) return false;
			EncoderBase encoder = GetEncoder();
			if (encoder != null) encoder.CancelCapture();
			_status = CaptureStatus.READY;
			return true;
		}

		public void OnEncoderComplete(string path)
		{
			CompleteWith(path);
		}

		public void OnMuxerComplete(string path)
		{
			CompleteWith(path);
		}

		public void OnMuxerError()
		{
			_status = CaptureStatus.READY;
			OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.VIDEO_AUDIO_MUX_START_FAILED));
		}

		public void OnTranscodeComplete(string path)
		{
			CompleteWith(path);
		}

		void CompleteWith(string path)
		{
			VideoCache.lastVideoFile = path;
			_status = CaptureStatus.READY;
			OnCaptureComplete(new CaptureCompleteEventArgs(path));
		}
	}
}
