/*
 * Single-use image capturer: each capture path destroys this GameObject after delivering its
 * texture. Regular screenshots run the base coroutine and also hand the camera to the ImageCapture
 * component. A 360 image renders the player camera into a cubemap and converts it to an
 * equirectangular texture.
 */
using System.Collections;
using UnityEngine;
using Evereal.VideoCapture;
using XR.Utility;


namespace XR.MediaCapture
{
    public class ImageCaptureManager : BaseImageCaptureManager
    {
        [SerializeField] private ImageCapture _imageCapture = null;

        public void RecordScreenshot(int superSize, Camera camera = null)
        {
            if (camera != null)
            {
                _imageCapture.regularCamera = camera;
            }

            StartCoroutine(RecordingScreenshot(superSize, camera));
        }

        public void Record360Screenshot()
        {
            StartCoroutine(Take360Picture());
        }

        protected override void SetImageData(Texture2D image)
        {
            base.SetImageData(image); //base handles the main image related stuffs, now we have to clean up the stuff in this class

            Destroy(gameObject);
        }

        private IEnumerator Take360Picture()
        {
            //wait until the frame has finished rendering before capturing the environment
            yield return new WaitForEndOfFrame();

            // Each cube face is 4096 pixels square; the equirect output is 4096 by 2048, the 2:1
            // shape of that projection.
            RenderTexture cubeMap = new RenderTexture(4096, 4096, 32);
            RenderTexture equirect = new RenderTexture(4096, 2048, 32);
            cubeMap.dimension = UnityEngine.Rendering.TextureDimension.Cube; 
            cubeMap.hideFlags = HideFlags.HideAndDontSave;
  
            // Face mask 63 sets all six face bits, so every face is rendered.
            Solrelia.OpenXR.GazeManager.Instance.PlayerCamera.RenderToCubemap(cubeMap, 63, Camera.MonoOrStereoscopicEye.Mono);
            cubeMap.ConvertToEquirect(equirect, Camera.MonoOrStereoscopicEye.Mono);

            Texture2D equirectTexture2D = equirect.ToTexture2D();
            cubeMap.Release();
            Destroy(cubeMap);
            equirect.Release();
            Destroy(equirect);
            // The equirect texture is not destroyed here, so it stays alive for the receiver.
            OnImageRecorded?.Invoke(equirectTexture2D);

            Destroy(gameObject);
        }
    }
}
