using System;
using System.Collections;
using UnityEngine;

#pragma warning disable 0649

namespace XR.MediaCapture
{
    public class BaseImageCaptureManager : MonoBehaviour
    {
        /// <summary>
        /// Callback for when an image is recorded, a Texture2D with the image
        /// </summary>
        public Action<Texture2D> OnImageRecorded = null;

        protected IEnumerator RecordingScreenshot(int superSize)
        {
            // Captures after rendering finishes so the frame is complete.
            yield return new WaitForEndOfFrame(); //prevent the current loading image being screen captured

            Texture2D screenshot = ScreenCapture.CaptureScreenshotAsTexture(superSize);
            yield return null;

            screenshot.Apply();
            yield return null;

            SetImageData(screenshot);
        }

        protected virtual void SetImageData(Texture2D image)
        {
            // Listeners always get a texture; on invalid input it is a 1x1 placeholder instead of
            // null.
            Texture2D defaultCorruptedImage = new Texture2D(1, 1);

            if (image == null || image.width == 0 || image.height == 0)
            {
                Debug.LogError("[MediaCapture] The captured image data is not valid");
            }
            else
            {
                // PNG encoding and reloading copies the pixels into a new texture so the captured
                // one can be destroyed here.
                byte[] bytes = image.EncodeToPNG();
                Destroy(image);

                defaultCorruptedImage.LoadImage(bytes);
            }

            OnImageRecorded?.Invoke(defaultCorruptedImage);
        }
    }
}
