// Stand-in for Evereal VideoCapture's core (Evereal.VideoCapture.CaptureBase, CaptureCompleteEventArgs,
// CaptureErrorEventArgs, VideoCache, EncoderBase). It is compiled into the project (XR.csproj), as the asset's
// scripts are in Unity, because it implements the interfaces and uses the enums and constants that the
// project holds in 001_XR/src/Evereal/VideoCapture. There is no capture device: the encoder is the asset's
// native FFmpeg library, which is not here.
using System;
using UnityEngine;

namespace Evereal.VideoCapture
{
	public class CaptureCompleteEventArgs : EventArgs
	{
		public CaptureCompleteEventArgs(string path) { SavePath = path; }

		public string SavePath { get; private set; }
	}

	public class CaptureErrorEventArgs : EventArgs
	{
		public CaptureErrorEventArgs(CaptureErrorCode error) { ErrorCode = error; }

		public CaptureErrorCode ErrorCode { get; private set; }
	}

	/// <summary>The path of the last video a capture completed (see Constants.LAST_VIDEO_FILE_KEY).</summary>
	public static class VideoCache
	{
		static string s_LastVideoFile = "";

		public static string lastVideoFile
		{
			get { return s_LastVideoFile; }
			set { s_LastVideoFile = value ?? ""; }
		}
	}

	/// <summary>An encoder of captured frames; the asset's encoders run FFmpeg, which is not here.</summary>
	public abstract class EncoderBase : MonoBehaviour
	{
		public EncoderCaptureType captureType = EncoderCaptureType.VOD;
		public int outputFrameWidth;
		public int outputFrameHeight;

		public abstract bool StartCapture();
		public abstract bool StopCapture();
		public abstract bool CancelCapture();
	}

	/// <summary>What video and image captures share: their settings, status and completion and error events.</summary>
	public abstract class CaptureBase : MonoBehaviour, ICapture
	{
		public CaptureSource captureSource = CaptureSource.CAMERA;
		public CaptureMode captureMode = CaptureMode.REGULAR;
		public ProjectionType projectionType = ProjectionType.NONE;
		public StereoMode stereoMode = StereoMode.NONE;
		public ResolutionPreset resolutionPreset = ResolutionPreset._1280x720;
		public int frameWidth = 1280;
		public int frameHeight = 720;
		public Camera regularCamera;
		public string saveFolder = "";

		protected CaptureStatus _status = CaptureStatus.READY;

		public event EventHandler<CaptureCompleteEventArgs> OnComplete = delegate { };
		public event EventHandler<CaptureErrorEventArgs> OnError = delegate { };

		public CaptureStatus status { get { return _status; } }

		public abstract bool StartCapture();
		public abstract bool StopCapture();
		public abstract bool CancelCapture();

		protected void OnCaptureComplete(CaptureCompleteEventArgs args)
		{
			OnComplete(this, args);
		}

		protected void OnCaptureError(CaptureErrorEventArgs args)
		{
			OnError(this, args);
		}
	}
}
