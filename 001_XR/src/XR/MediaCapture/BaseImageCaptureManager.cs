/*
 * Captures a screenshot of the full screen or of one camera's view, and delivers it as a fresh
 * texture through OnImageRecorded. Subclasses start RecordingScreenshot as a coroutine and may
 * override SetImageData, which is its last step.
 */
using System;
using System.Collections;
using UnityEngine;
using XR.Utility;

#pragma warning disable 0649

namespace XR.MediaCapture
{
    public class BaseImageCaptureManager : MonoBehaviour
    {
        /// <summary>
        /// Callback for when an image is recorded, a Texture2D with the image
        /// </summary>
        public Action<Texture2D> OnImageRecorded = null;

        /// <summary>
        /// Spreads capture, Apply and delivery over separate frames after the end-of-frame wait.
        /// </summary>
        protected IEnumerator RecordingScreenshot(int superSize, Camera camera = null)
        {
            yield return new WaitForEndOfFrame(); //prevent the current loading image being screen captured

            Texture2D screenshot;
            if (camera == null)
            {
                screenshot = ScreenCapture.CaptureScreenshotAsTexture(superSize);
            }
            else
            {
                // A requested camera renders its own view, at superSize times its pixel size.
                RenderTexture target = new RenderTexture(camera.pixelWidth * superSize, camera.pixelHeight * superSize, 24);
                // The camera's own target is saved and put back after the single render, so its
                // normal output is unchanged.
                RenderTexture cameraTarget = camera.targetTexture;
                camera.targetTexture = target;
                camera.Render();
                camera.targetTexture = cameraTarget;
                screenshot = target.ToTexture2D();
                target.Release();
                Destroy(target);
            }
            yield return null;

            screenshot.Apply();
            yield return null;

            SetImageData(screenshot);
        }

        protected virtual void SetImageData(Texture2D image)
        {
            // The callback always gets this new texture. It stays 1x1 for invalid input; otherwise
            // it is filled from PNG bytes, which resizes it to the image.
            Texture2D defaultCorruptedImage = new Texture2D(1, 1);

            if (image == null || image.width == 0 || image.height == 0)
            {
                Debug.LogError("[MediaCapture] The captured image data is not valid");
            }
            else
            {
                byte[] bytes = image.EncodeToPNG();
                // The captured texture is destroyed once it is encoded, so only the copy outlives
                // this call.
                Destroy(image);

                defaultCorruptedImage.LoadImage(bytes);
            }

            OnImageRecorded?.Invoke(defaultCorruptedImage);
        }
    }
}
