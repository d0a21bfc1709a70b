/*
 * Loads an experience zip through an injected IExperienceFileLoader on a BackgroundWorker thread
 * and reports the result through flags that the caller polls. LoadInBackground starts the work;
 * LoadExperienceFile sets IsError and Error on a missing file name, a false return or an
 * exception, and sets IsComplete in its finally block whatever the outcome. Progress is read from
 * the shared FileCacheManager, not from the loader.
 */
using System;
using System.ComponentModel;
using UnityEngine;

namespace XR.External
{
    public class GuideFileLoader
    {
        public bool IsComplete { get; private set; }
        public bool IsError { get; private set; }
        public bool WasCancelled { get; private set; }
        public string Error { get; private set; }
        public float Progress => _cacheManager.Progress;
        public bool IsProcessing { get; private set; }
        public string ZipFileName { get; private set; }

        private readonly FileCacheManager _cacheManager;
        private readonly BackgroundWorker _worker;
        private readonly IExperienceFileLoader _loader;

        public GuideFileLoader(IExperienceFileLoader loader, string zipFileName)
        {
            _loader = loader;
            ZipFileName = zipFileName;

            _cacheManager = XR.General.Managers.Get<FileCacheManager>();
            _worker = new BackgroundWorker();
            _worker.DoWork +=
                (s, e) =>
                {
                    LoadExperienceFile();
                };
            _worker.WorkerSupportsCancellation = true;
        }

        public void LoadInBackground()
        {
            // RunWorkerAsync throws InvalidOperationException while the worker is still busy, so
            // each instance runs one load at a time.
            _worker.RunWorkerAsync();
        }

        /// <summary>
        /// Marks the load complete at once, so a poller seeing IsComplete must check WasCancelled
        /// to tell a cancellation from a finished load.
        /// </summary>
        public void CancelLoad()
        {
            _worker.CancelAsync();
            WasCancelled = true;
            IsComplete = true;
        }

        private void LoadExperienceFile()
        {
            try
            {
                IsProcessing = true;

                // A null name is reported as an error without calling the loader.
                if (ZipFileName == null)
                {
                    IsError = true;
                    Error = "The experience file is not available at this time.\n\nPlease try again later.";
                }
                else if (!_loader.LoadFromZip(ZipFileName, out var error))
                {
                    IsError = true;
                    // Prefers the loader's own message and uses the generic text only when that
                    // message is empty.
                    Error = string.IsNullOrEmpty(error) ? "The experience file could not be loaded." : error;
                }
            }
            catch (Exception ex)
            {
                IsError = true;
                Error = "The experience file is not available at this time.\n\n" + ex.Message;
            }
            finally
            {
                // Runs after every outcome in the try block, so IsError and Error are already set
                // when pollers see completion.
                IsComplete = true;
            }
        }
    }
}
