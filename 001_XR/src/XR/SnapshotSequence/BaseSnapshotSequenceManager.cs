using UnityEngine;
using XR.External;

namespace XR.SnapshotSequence
{
    public abstract class BaseSnapshotSequenceManager : MonoBehaviour
    {
        [SerializeField]
        protected SnapshotSequenceViewModel _snapshotSeqVM;

        private ExperienceFileLoaded _loader;
        private LoadSnapshotSequenceFile _snapshotLoader;

        /**
         * Called to allow the specific manager implementation to display the progress indicator
         */
        protected abstract void ShowProgress(string message);

        /**
         * Called to allow the specific manager implementation to update progress normally a number between 0..1
         */
        protected abstract void SetProgress(float value);

        /**
         * Called to allow the specific manger implementation to show an error message
         */
        protected abstract void ShowError(string message);

        /**
         * Called to allow the specific manager implementation to set the action to perform when clicking okay
         * after the error message
         */
        protected abstract void SetErrorCloseAction(System.Action closeAction);

        /**
         * Called from the SnapshotSequenceMenu to go back to the previous snapshot
         */
        public bool Back()
        {
            return _snapshotSeqVM.CommandBack();
        }

        /**
         * Called from the SnapshotSequenceMenu to go to the first snapshot
         */
        public bool Home()
        {
            return _snapshotSeqVM.CommandHome();
        }

        /**
         * Called from the SnapshotSequenceMenu to go to the next snapshot
         */
        public bool Next()
        {
            return _snapshotSeqVM.CommandNext();
        }

        /**
         * Implementation method for defining the code to monitor the loading of the experience
         */
        private System.Collections.IEnumerator MonitorLoaded()
        {
            // Progress is reported every frame until the loader reports completion.
            while (!_loader.IsComplete)
            {
                SetProgress(_loader.Progress);
                yield return null;
            }

            try
            {
                // Cancellation is checked before the error, so a cancelled load never shows an
                // error.
                if (_loader.WasCancelled)
                {
                    //remove any active snapshots - cancelled load 
                    _snapshotSeqVM.gameObject.SetActive(false);
                }
                else if (_loader.IsError)
                {
                    ShowError(_loader.Error);
                }
                else
                {
                    _snapshotSeqVM.ShowView(_loader.ZipFileName, _snapshotLoader.Snapshots);
                }
            }
            finally
            {
                // In finally so progress always reaches 1, closing the indicator even if ShowView
                // throws.
                _loader = null;

                SetProgress(1);
            }
        }

        /**
         * Implementation specific awake method for defining the code when the snapshot sequence
         * manager is set up
         */
        protected virtual void Awake()
        {
            //make sure we toggle back and reset the application manager
            ApplicationManager.Instance.IsSnapshotTransparencyOff = false;
        }

        private void OnDestroy()
        {
            if (_snapshotSeqVM != null)
            {
                Destroy(_snapshotSeqVM.gameObject);
            }

            // Clears the stored close action, which captures this manager, so it cannot run after
            // destruction.
            SetErrorCloseAction(null);
        }

        /**
         * Implementation specific method for initialising the snapshot sequence and
         * preparing it for the next steo when the start method is called
         */
        protected virtual void Start()
        {
            _snapshotLoader = new LoadSnapshotSequenceFile();
            _loader = new ExperienceFileLoaded(_snapshotLoader);

            // Loading runs in the background; MonitorLoaded polls it, so it must be started before
            // the coroutine.
            _loader.LoadInBackground(false, "");

            ShowProgress("Processing Snapshot Sequence Experience...");

            // On error close, the view is destroyed and nulled, so OnDestroy's null check then
            // skips it, and the action clears itself so it runs once.
            SetErrorCloseAction(() =>
            {
                _snapshotSeqVM.gameObject.SetActive(false);
                Destroy(_snapshotSeqVM.gameObject);
                _snapshotSeqVM = null;
                SetErrorCloseAction(null);
            });

            StartCoroutine(MonitorLoaded());
        }
    }
}
