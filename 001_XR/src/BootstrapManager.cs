using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using Rebranding;
using XR.StartUp;

/// <summary>
/// This class handles rebranding after startup.
/// Also handles the transition between the initial Bootstrap scene and CoreUI scene
/// </summary>
public partial class BootstrapManager : MonoBehaviour
{
    static string CLA_IGNORE_PROXY = "-ignoreProxy"; // Command Line Argument

    [SerializeField]
    SplashViewModel splashVM;

    void Awake()
    {
        string[] clas = Environment.GetCommandLineArgs();

        // Reset first, so the flag is true only when some argument contains "-ignoreProxy". This
        // is a substring match, so longer arguments that contain it also count.
        ApplicationManager.Instance.UseNullProxy = false;
        foreach (string cla in clas)
        {
            if (cla.Contains(CLA_IGNORE_PROXY))
            {
                ApplicationManager.Instance.UseNullProxy = true;
            }
        }

        WriteLogHeader();

        // set ui branding
        var rebranding = new RebrandingManager();
        rebranding.AttemptRebranding();

        // Subscribe to SplashVM completion event
        splashVM.OnCompleted = () => {
            // Runs only once the splash completes. The handler is assigned rather than added, so
            // it replaces any earlier one.
            SceneManager.LoadScene("CoreUI");
        };
    }
}
