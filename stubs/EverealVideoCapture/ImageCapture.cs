// Stand-in for Evereal VideoCapture's core (Evereal.VideoCapture.ImageCapture): a screenshot of a camera. It is
// compiled into the project with the interfaces it implements (see CaptureBase.cs). Screenshots go through
// the asset's native encoder, which is not here: StartCapture raises OnError with SCREENSHOT_START_FAILED (or
// SCREENSHOT_ALREADY_IN_PROGRESS while one runs) and returns false.
using UnityEngine;

namespace Evereal.VideoCapture
{
	public class ImageCapture : CaptureBase
	{
		public ImageFormat imageFormat = ImageFormat.PNG;

		public override bool StartCapture()
		{
			if (_status != CaptureStatus.READY)
			{
				OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.SCREENSHOT_ALREADY_IN_PROGRESS));
				return false;
			}
			Camera camera = regularCamera != null ? regularCamera : Camera.main;
			if (camera == null)
			{
				OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.CAPTURE_CAMERA_NOT_FOUND));
				return false;
			}
			Debug.LogWarning("ImageCapture: no image encoder is available, no screenshot is taken.");
			OnCaptureError(new CaptureErrorEventArgs(CaptureErrorCode.SCREENSHOT_START_FAILED));
			return false;
		}

		public override bool StopCapture()
		{
			return false;
		}

		public override bool CancelCapture()
		{
			return false;
		}
	}
}
