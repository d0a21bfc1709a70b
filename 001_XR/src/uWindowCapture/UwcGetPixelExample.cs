/*
 * Tints this object's material with the captured window's pixel under the cursor, on each frame
 * that the cursor is over that window.
 */
using UnityEngine;

namespace uWindowCapture
{
    public class UwcGetPixelExample : UnityEngine.MonoBehaviour
    {
        [SerializeField] UwcWindowTexture uwcTexture = null;
        Material material_;

        void Start()
        {
            material_ = GetComponent<Renderer>().material;
        }

        void Update()
        {
            var window = uwcTexture.window;
            if (window == null)
            {
                return;
            }
            if (UwcManager.cursorWindow == window)
            {
                var cpos = Lib.GetCursorPosition();
                // Cursor position made relative to the window; e.g. cursor (500,300) over a window
                // at (400,200) reads pixel (100,100).
                var x = cpos.x - window.x;
                var y = cpos.y - window.y;
                material_.color = window.GetPixel(x, y);
            }
        }
    }

} // end namespace
