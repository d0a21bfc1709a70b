/*
 * A panel showing a captured desktop window. On start it enables its close button, initialises,
 * and shows itself. After short waits it maximises the window through the Win32 ShowWindow call
 * and sizes the capture screen from the window's size. Closing the panel also destroys its object.
 */
using System.Collections;
using System.Runtime.InteropServices;
using Solrelia.OpenXR;
using UnityEngine;
using uWindowCapture;

public class WindowCapturePanelBehaviour : BasePanelBehaviour
{
    [SerializeField] private UwcWindowTexture _windowTexture;
    [SerializeField] private Transform _captureScreen;

    private const int SW_MAXIMIZE = 3;

    public UwcWindowListItem ListItem;

    public UwcWindowTexture WindowTexture { get => _windowTexture; }

    [DllImport("user32.dll")]
    static extern bool ShowWindow(System.IntPtr hWnd, int nCmdShow);

    private IEnumerator Start()
    {
        _closeButtonActive = true;

        InitialisePanel();

        ShowPanel();

        yield return new WaitForSeconds(0.5f);

        ShowWindow(_windowTexture.window.handle, SW_MAXIMIZE);

        yield return new WaitForSeconds(0.2f);

        // Each window pixel becomes 20 local units, so a 1280 by 720 window gives a scale of
        // (25600, 14400, 1).
        _captureScreen.localScale = new Vector3(_windowTexture.window.width * 20, _windowTexture.window.height * 20, 1);
        _windowTexture.window.Panel = this;
    }

    public override void SetPanelIsAvailable(bool available)
    {
        if (ListItem != null)
        {
            // The list item is reactivated whatever value is passed.
            ListItem.gameObject.SetActive(true);
        }

        base.SetPanelIsAvailable(available);
    }

    public override void ClosePanel()
    {
        base.ClosePanel();
        Destroy(this.gameObject);
    }
}
