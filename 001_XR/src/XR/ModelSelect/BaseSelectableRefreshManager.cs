/*
 * Refreshes data through Unity coroutines. The project list is downloaded first and, for a full
 * refresh, the model list after it; each is passed to ListingManager while progress is shown on
 * the application's progress indicator. RefreshModels and RefreshProjectsOnly refuse to start
 * while a refresh is running, then reset the error state and start the matching coroutine, which
 * nests the acquire steps and ends by raising the error or completion action. Errors are kept in
 * the _error fields rather than thrown. A failed project download clears the projects but does not
 * set _error, so a full refresh still goes on to load models.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using XR.External;
using XR.General;
using XR.ProductionLayout;

namespace XR.ModelSelect
{
    /// <summary>
    /// Class mostly responsible for requesting the from the WebClient all of the Projects and CADFiles available
    /// </summary>
    public class BaseSelectableRefreshManager : MonoBehaviour
    {
        #region Public

        /// <summary>
        /// Set in Awake and cleared in OnDestroy only if it still refers to this object; when two
        /// instances exist, the last one to wake is kept.
        /// </summary>
        public static BaseSelectableRefreshManager Instance;

        /// <summary>
        /// Becomes false just before the completion or error action fires, so handlers can start
        /// another refresh.
        /// </summary>
        public bool IsRefreshing => _isRefreshing;

        public Action OnRefreshCompleteAction;
        public Action<string, string, bool> OnRefreshErrorAction;

        /// <summary>
        /// Returns without doing anything while a refresh is running; forceRefresh is passed on to
        /// each loader.
        /// </summary>
        public void RefreshModels(bool forceRefresh)
        {
            if (_isRefreshing == true)
            {
                return;
            }

            _isRefreshing = true;

            ClearErrorState();
            StartCoroutine(MonitorModelsRefresh(forceRefresh));
        }

        public void RefreshProjectsOnly(bool forceRefresh)
        {
            if (_isRefreshing == true)
            {
                return;
            }

            _isRefreshing = true;

            ClearErrorState();
            StartCoroutine(MonitorProjectsOnlyRefresh(forceRefresh));
        }

        #endregion

        #region Protected

        protected ApplicationManager _applicationManager;
        protected ListingManager _listingManager;

        protected bool _isRefreshing;
        /// <summary>
        /// Records whether the progress text has already switched to processing, so that switch
        /// happens once per step.
        /// </summary>
        protected bool _isProcessing;

        /// <summary>
        /// The model step waits until both flags are false, so a model load never overlaps a
        /// project load.
        /// </summary>
        protected bool _gettingProjects;
        protected bool _gettingModels;

        /// <summary>
        /// Cleared when each refresh starts and read at the end to choose between the error and
        /// completion actions.
        /// </summary>
        protected bool _error;
        protected string _errorTitle = string.Empty;
        protected string _errorMessage = string.Empty;

        // This is really kind of dumb, but we need new error handling for model selection to cause the app to reboot
        // this bool lets us toggle it
        private bool _setErrorCloseAction;

        /// <summary>
        /// Polls the loader once per frame. A cancelled load leaves the projects untouched, while
        /// an error or an empty result clears them.
        /// </summary>
        protected IEnumerator MonitorAcquireProjectList(bool forceRefresh)
        {
            _gettingProjects = true;

            var projectSelection = new LoadProjectSelection();

            var progress = _applicationManager.ProgressIndicator;
            progress.ShowProgress("Downloading Project Data...");

            try
            {
                projectSelection.LoadInBackground(forceRefresh);

                _isProcessing = false;
                while (!projectSelection.IsComplete)
                {
                    yield return null;

                    if (_isProcessing == false && projectSelection.IsProcessing == true)
                    {
                        _isProcessing = true;

                        progress.SetProgress(1f);
                        progress.ShowProgress("Processing Project Data...");
                    }
                }
            }
            finally
            {
                // Runs when the wait loop ends, including when it throws, so the bar is left at
                // full.
                progress.SetProgress(1f);
            }

            if (projectSelection.WasCancelled == false)
            {
                if (projectSelection.IsError == true)
                {
                    _listingManager.ClearProjects();
                }
                else
                {
                    var projects = projectSelection.Projects;
                    if (projects != null && projects.Length > 0)
                    {
                        // Names are corrected only when the first folder has no Type; in that case
                        // every folder's name is checked.
                        if (string.IsNullOrEmpty(projects[0].Type))
                        {
                            projects = CorrectLegacyFolderNames(projects);
                        }

                        _listingManager.SetProjects(projects);
                    }
                    else
                    {
                        _listingManager.ClearProjects();
                    }
                }
            }

            _isProcessing = false;
            _gettingProjects = false;
        }
        
        /// <summary>
        /// After the one-time switch to processing, the bar follows modelSelection.Progress on
        /// every frame.
        /// </summary>
        private IEnumerator MonitorAcquireModelList(bool forceRefresh)
        {
            yield return new WaitUntil(() => _gettingModels == false && _gettingProjects == false);

            _gettingModels = true;

            var progress = _applicationManager.ProgressIndicator;
            progress.SetProgress(1f);

            var modelSelection = new LoadModelSelection();

            progress.ShowProgress("Downloading Model Data...");
        
            try
            {
                modelSelection.LoadInBackground(forceRefresh);

                _isProcessing = false;

                while (!modelSelection.IsComplete)
                {
                    yield return null;

                    if (!_isProcessing && modelSelection.IsProcessing)
                    {
                        _isProcessing = true;
                        progress.SetProgress(1f);
                        progress.ShowProgress("Processing Model Data...");
                    }

                    progress.SetProgress(modelSelection.Progress);
                }
            }

            finally
            {
                progress.SetProgress(1f);
            }

            if (!modelSelection.WasCancelled)
            {
                if (modelSelection.IsError)
                {
                    // When working offline, the model list is cleared before the error is
                    // recorded; otherwise the existing models stay. _setErrorCloseAction is set
                    // only for this load error, not for the empty-list case.
                    if (BaseLicensingManager.Instance.IsWorkingOffline)
                    {
                        var clearTask = Task.Run(() =>
                        {
                            return _listingManager.ClearModelsAsync();
                        });

                        yield return new WaitUntil(() =>
                        {
                            return clearTask.IsCompleted;
                        });
                    }
                    
                    _error = true;
                    _errorTitle = "Model Selection";
                    _errorMessage = modelSelection.Error;
                    _setErrorCloseAction = true;
                }
                else
                {
                    var models = modelSelection.Models;
                    if (models != null && models.Length > 0)
                    {
                        // The async listing call runs as a thread-pool task, and the coroutine
                        // checks IsCompleted once per frame, so the frame loop keeps running while
                        // it waits.
                        var setTask = Task.Run(() =>
                        {
                            return _listingManager.SetModelFilesAsync(models);
                        });
                        
                        yield return new WaitUntil(() =>
                        {
                            return setTask.IsCompleted;
                        });
                    }
                    else
                    {
                        var clearTask = Task.Run(() =>
                        {
                            return _listingManager.ClearModelsAsync();
                        });

                        yield return new WaitUntil(() =>
                        {
                            return clearTask.IsCompleted;
                        });

                        //Any app flow that forces a load of models, should have at least one model
                        _error = true;
                        _errorTitle = "Model Selection";
                        _errorMessage = "No models are available.\n\nPlease try again later.";
                    }
                }
            }

            _isProcessing = false;
            _gettingModels = false;
        }

        protected void ClearErrorState()
        {
            _error = false;
            _errorTitle = string.Empty;
            _errorMessage = string.Empty;
            _setErrorCloseAction = false;
        }

        /// <summary>
        /// Sends _setErrorCloseAction as the third argument, which BaseListingManager passes on
        /// unchanged.
        /// </summary>
        protected void RefreshError()
        {
            OnRefreshErrorAction?.Invoke(_errorTitle, _errorMessage, _setErrorCloseAction);
        }

        protected void RefreshComplete()
        {
            OnRefreshCompleteAction?.Invoke();
        }
        
        #endregion

        #region Private

        /// <summary>
        /// Loads projects first, and models only if no error has been recorded. _isRefreshing is
        /// cleared before the actions fire.
        /// </summary>
        IEnumerator MonitorModelsRefresh(bool forceRefresh)
        {
            var progress = _applicationManager.ProgressIndicator;
            progress.ShowProgress("Refreshing Model Data...");

            try
            {
                yield return MonitorAcquireProjectList(forceRefresh);
                if (!_error)
                {
                    yield return MonitorAcquireModelList(forceRefresh);
                }

                _isRefreshing = false;

                if (_error)
                {
                    RefreshError();
                }
                else
                {
                    RefreshComplete();
                }
            }
            finally
            {
                progress.SetProgress(1f);
            }
        }

        /// <summary>
        /// Same as the full refresh but without the model step.
        /// </summary>
        IEnumerator MonitorProjectsOnlyRefresh(bool forceRefresh)
        {
            var progress = _applicationManager.ProgressIndicator;
            progress.ShowProgress("Refreshing Project Data...");

            try
            {
                yield return MonitorAcquireProjectList(forceRefresh);

                _isRefreshing = false;

                if (_error)
                {
                    RefreshError();
                }
                else
                {
                    RefreshComplete();
                }
            }
            finally
            {
                progress.SetProgress(1f);
            }
        }

        const string LegacyUserProjectStartName = "(User) ";
        const string LegacyProjectStartName = "(Project) ";
        
        // This methods handles folders coming off the server in the old (and formally invalid) (User) and (Project) format
        // We don't want that in our names... this can be removed pretty safely after the Feb 2020 release
        // because the old tablet apps should all be updated.
        ProjectFolder[] CorrectLegacyFolderNames(ProjectFolder[] projectFolders)
        {
            // Removes at most one legacy prefix per name and edits the given array in place before
            // returning it. For example, "(User) Plant" loses its 7-character prefix and becomes
            // "Plant", and "(Project) Site" loses 10 characters and becomes "Site".
            var userStartLength = LegacyUserProjectStartName.Length;
            var projectStartLength = LegacyProjectStartName.Length;

            for (var i = 0; i < projectFolders.Length; i++)
            {
                if (projectFolders[i].Name.StartsWith(LegacyUserProjectStartName))
                {
                    projectFolders[i].Name = projectFolders[i].Name.Substring(userStartLength, projectFolders[i].Name.Length - userStartLength);
                }
                else if (projectFolders[i].Name.StartsWith(LegacyProjectStartName))
                {
                    projectFolders[i].Name = projectFolders[i].Name.Substring(projectStartLength, projectFolders[i].Name.Length - projectStartLength);
                }
            }

            return projectFolders;
        }

        void Awake()
        {
            Instance = this;
        }

        void OnDestroy()
        {
            if (Instance == this)
            {
                Instance = null;
            }
        }

        void Start()
        {
            _applicationManager = ApplicationManager.Instance;
            _listingManager = ListingManager.Instance;
            // The as-cast gives null unless this component is a SelectableRefreshManager, so only
            // that subclass actually registers with ListingManager.
            _listingManager.SetRefreshManager(this as SelectableRefreshManager);
        }
        
        #endregion
    }
}
