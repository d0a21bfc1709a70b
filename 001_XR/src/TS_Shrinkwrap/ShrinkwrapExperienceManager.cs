/*
 * Drives the shrinkwrap scene. Awake takes the shared progress and error displays. Start builds a
 * LoadShrinkwrapFile, wraps it in ExperienceFileLoaded and starts the background load. Update then
 * polls that loader every frame until it completes. On completion the scene either returns to
 * ModelSelection (cancelled), shows the error (failed), or hands the parsed definition to the view
 * model. The ApplicationManager shrinkwrap-mode callback is set in Start and cleared in OnDestroy.
 */
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using XR;
using XR.External;
using XR.General;

namespace TS_Shrinkwrap
{
    public class ShrinkwrapExperienceManager : MonoBehaviour
    {
        [SerializeField, Tooltip("The View Model for the shrinkwrap panel.")]
        private ShrinkwrapViewModel shrinkwrapVM;

        private IProgressIndicator progressPanelVM;
        private IErrorDisplay errorPanelVM;

        private LoadShrinkwrapFile _shrinkwrapLoader;
        private ExperienceFileLoaded _loader;

        public bool Exit()
        {
            SceneManager.LoadScene("ModelSelection");
            return true;
        }

        private void UpdateShrinkwrapMode(bool isOn)
        {
            // The flag is not read. Each call flips the view model's current visibility.
            shrinkwrapVM.ToggleShrinkwrapVisibility();
        }

        #region private
        // Awake is called when the script instance is being loaded
        private void Awake()
        {
            progressPanelVM = ApplicationManager.Instance.ProgressIndicator;
            errorPanelVM = ApplicationManager.Instance.ErrorDisplay;
        }

        // Start is called before the first frame update
        private void Start()
        {
            // Registered here and cleared in OnDestroy, so ApplicationManager stops calling into
            // this component after it is destroyed.
            ApplicationManager.Instance.OnChangeShrinkwrapMode = UpdateShrinkwrapMode;

            _shrinkwrapLoader = new LoadShrinkwrapFile();
            _loader = new ExperienceFileLoaded(_shrinkwrapLoader);
            // The load runs off the main thread. Update polls IsComplete rather than waiting, so
            // frames keep rendering while the progress panel shows.
            _loader.LoadInBackground();

            progressPanelVM.ShowProgress("Processing Shrinkwrap Experience...");
            // Closing the error panel leaves for ModelSelection, the same destination as Exit and
            // cancellation.
            errorPanelVM.SetCloseAction(() => { SceneManager.LoadScene("ModelSelection"); });
        }

        private void OnDestroy()
        {
            ApplicationManager.Instance.OnChangeShrinkwrapMode = null;

            if (shrinkwrapVM != null)
            {
                Destroy(shrinkwrapVM.gameObject);
            }
        }

        // Update is called once per frame.
        private void Update()
        {
            if (_loader != null)
            {
                if (_loader.IsComplete)
                {
                    try
                    {
                        // Cancellation is checked before IsError, so a cancelled load never shows
                        // an error.
                        if (_loader.WasCancelled)
                        {
                            SceneManager.LoadScene("ModelSelection");
                            return;
                        }

                        if (_loader.IsError)
                        {
                            errorPanelVM.ShowError("Shrinkwrap Experience", _loader.Error);
                            return;
                        }

                        // Reached only for a load that was neither cancelled nor failed. The
                        // definition is read from the loader object passed into
                        // ExperienceFileLoaded.
                        shrinkwrapVM.ShowShrinkwrapView(_loader.ZipFileName, _shrinkwrapLoader.ShrinkwrapDefinition);
                    }
                    finally
                    {
                        // Runs on every exit path, including the early returns. Clearing _loader
                        // makes the completion branch run exactly once.
                        _loader = null;
                        progressPanelVM.SetProgress(1f);
                    }
                }
                else
                {
                    // Until completion, the panel mirrors the loader's reported progress each
                    // frame.
                    progressPanelVM.SetProgress(_loader.Progress);
                }
            }
        }
        #endregion
    }
}
