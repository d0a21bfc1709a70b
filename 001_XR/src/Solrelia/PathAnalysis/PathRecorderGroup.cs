/*
 * Collects the PathRecorders that record together and gives them one clock: the start time is
 * taken when the first recorder joins, and every node's time is measured from it. The group can
 * stop all its recorders, report the longest elapsed time among them, and package its paths into a
 * PathAnalysisDefinition. When post-processing is requested, paths that share an object name are
 * merged into the first of them with AttemptMergePath and the result is cached. If a merge fails,
 * the unmerged paths are returned instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XR.General;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
    public class PathRecorderGroup
    {
        private DateTime _groupRecordingStartTime;
        private string _name;

        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }
        
        // used to determine whether this is added to a group on the same frame as it's created
        private int _startFrameNumber;

        /// <summary>
        /// Stays null until PerformPostprocessing finishes without a failed merge.
        /// </summary>
        private List<Path> _postProcessedPaths;
        private bool _hasPostprocessed;

        private List<PathRecorder> _managedRecorders;

        /// <summary>
        /// False for an empty group.
        /// </summary>
        public bool HasRecordersInProgress
        {
            get
            {
                foreach (var recorder in _managedRecorders)
                {
                    if (recorder.RecordingInProgress)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        public DateTime GroupStartTime
        {
            get { return _groupRecordingStartTime; }
        }

        // how much time has elapsed for this group since it started
        public float RealTimeSinceGroupStart
        {
            get { return (float)(DateTime.UtcNow - _groupRecordingStartTime).TotalSeconds; }
        }

        // the paths this group has recorded, without any post processing
        public List<Path> RecordersAsPaths
        {
            get
            {
                // Builds a new list on each call, in the order the recorders joined.
                var paths = new List<Path>();
                foreach (var recorder in _managedRecorders)
                {
                    paths.Add(recorder.Path);
                }

                return paths;
            }
        }

        public PathRecorderGroup(string name)
        {
            _name = name;
            _managedRecorders = new List<PathRecorder>();
            _startFrameNumber = Time.frameCount;
        }

        /// <summary>
        /// Only the first recorder sets the start time; later recorders join a clock that is
        /// already running.
        /// </summary>
        public void AddRecorderToGroup(PathRecorder newRecorder, out bool wasAddedOnStartFrame)
        {
            if (_managedRecorders.Count == 0)
            {
                _groupRecordingStartTime = DateTime.UtcNow;
            }

            _managedRecorders.Add(newRecorder);

            // Example: for a group built on frame 120, a recorder added on frame 120 gives true
            // and one added on frame 121 gives false.
            wasAddedOnStartFrame = Time.frameCount == _startFrameNumber;
        }

        /// <summary>
        /// With no recorder running it only logs a warning. Otherwise it stops every recorder, then
        /// tells the PathRecordingManager, passing on whether this was a cancellation.
        /// </summary>
        public void StopGroup(bool isCancellation)
        {
            if (!HasRecordersInProgress)
            {
                Debug.LogWarning("Stop Group requested when no recorders in progress, returning");
                return;
            }
            
            StopAllRecorders();
            PathRecordingManager.Instance.NotifyRecorderGroupStopped(this, isCancellation);
        }

        /// <summary>
        /// StopRecording does nothing for a recorder that has already stopped.
        /// </summary>
        public void StopAllRecorders()
        {
            foreach (var recorder in _managedRecorders)
            {
                recorder.StopRecording();
            }
        }

        // gets the latest end time for any of the recorders that are managed in this group
        public double GetLatestElapsedTime()
        {
            // Starts at 0, so an empty group reports 0. Running recorders contribute their live
            // time and finished ones their path's end time.
            double endTime = 0;
            
            foreach (var recorder in _managedRecorders)
            {
                if (recorder.ElapsedTimeForThisRecorder > endTime)
                {
                    endTime = recorder.ElapsedTimeForThisRecorder;
                }
            }

            return endTime;
        }

        private List<Path> GetPaths(bool usePostProcessing)
        {
            if (usePostProcessing)
            {
                PerformPostprocessing();
                // After a failed merge, _postProcessedPaths is still null, so the raw recorder
                // paths are returned.
                return _postProcessedPaths ?? RecordersAsPaths;
            }

            return RecordersAsPaths;
        }

        public void PerformPostprocessing()
        {
            // After one successful run, later calls return at once and the cached list is used.
            if (_hasPostprocessed)
            {
                return;
            }

            // we need to see where the same component is used by multiple recorders, and merge such
            // recorders into a single path containing multiple recorders

            var basePaths = RecordersAsPaths;
                
            // Groups paths by ObjectName, keeping recorder order within each group.
            var componentsToPathsMap = new Dictionary<string, List<Path>>();

            foreach (var path in basePaths)
            {
                var componentName = path.ObjectName;
                if (!componentsToPathsMap.ContainsKey(componentName))
                {
                    componentsToPathsMap.Add(componentName, new List<Path>());
                }
                
                componentsToPathsMap[componentName].Add(path);
            }

            var postProcessedPaths = new List<Path>();
            
            // Example: paths named A, B and A give two groups; the second A is merged into the
            // first A, and B passes through unchanged, so two paths result.
            foreach (var pathSet in componentsToPathsMap.Values)
            {
                if (pathSet.Count > 1)
                {
                    var first = pathSet[0];

                    for (int index = 1; index < pathSet.Count; index++)
                    {
                        var other = pathSet[index];
                        if (!first.AttemptMergePath(other))
                        {
                            Debug.LogError("Failed merge, stopping post processing");
                            // Returns before _postProcessedPaths and _hasPostprocessed are set, so
                            // no merged list is stored.
                            return;
                        }
                    }
                    
                    postProcessedPaths.Add(first);
                }
                else
                {
                    postProcessedPaths.Add(pathSet[0]);
                }
            }

            _postProcessedPaths = postProcessedPaths;
            _hasPostprocessed = true;
        }
        
        public PathAnalysisDefinition GetDefinition(bool performPostProcessing)
        {
            // Each call creates a new GUID and stamps the current UTC time, so two calls for the
            // same group produce definitions with different identities.
            return new PathAnalysisDefinition()
            {
                Name = _name,
                LastModifiedTimeUTC = DateTime.UtcNow,
                GUID = Guid.NewGuid(),
                RecordingPlatform = BaseDeviceManager.Instance.CurrentDevicePlatform,
                Paths = GetPaths(performPostProcessing)
            };
        }

        public bool Contains(PathRecorder recorder)
        {
            return _managedRecorders.Contains(recorder);
        }
    }
}
