/*
 * Records one tracked object into a Path by sampling a PathAnalysisTransformTracker at a fixed
 * poll interval, on a coroutine hosted by the PathRecordingManager. StartRecording joins a
 * PathRecorderGroup, whose clock stamps every node. It also registers StopRecording as the
 * tracker's completion callback, writes the first node and starts the loop. Each sample links a
 * new node after the path's last node and invokes the node-added callback. StopRecording halts the
 * coroutine, takes one final sample, removes the tracker and invokes the stopped callback.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace Solrelia.PathAnalysis
{
    public class PathRecorder
    {
        private PathAnalysisTransformTracker _transformTracker;

        private float _pollRate;
        /// <summary>
        /// Counts the samples taken. Each due time is measured from this recorder's start, so a
        /// late frame does not push later samples back. Example: with a poll rate of 0.1 s and 3
        /// ticks done, the next sample is due 0.4 s after start.
        /// </summary>
        private int _elapsedPollTicks;
        
        private PathRecordingManager _manager;
        private Path _path;
        private PathRecorderGroup _linkedGroup;
        private Coroutine _recordingCoroutine;
        
        private Action<PathRecorder> _nodeAddedCallback;
        private Action<PathRecorder> _recordingStoppedCallback;
        
        private DateTime _recorderGroupStartTime;
        private DateTime _thisRecorderStartTime;
        
        private bool _recordingInProgress = false;
        public bool RecordingInProgress { get { return _recordingInProgress; } }
        public Path Path { get { return _path; } }
        public DateTime RecordingStartTime { get { return _thisRecorderStartTime; } }
        public double RealTimeSinceRecordingStart { get { return (DateTime.UtcNow - _thisRecorderStartTime).TotalSeconds; } }
        public PathRecorderGroup Group { get { return _linkedGroup; } }
        /// <summary>
        /// While recording, the live time since this recorder started; after that, the path's end
        /// time.
        /// </summary>
        public double ElapsedTimeForThisRecorder { get { return _recordingInProgress ? RealTimeSinceRecordingStart : _path.EndTime; } }

        public void StartRecording(PathRecordingManager manager, PathRecorderGroup group, PathAnalysisTransformTracker transformTracker, Action<PathRecorder> nodeAddedCallback, Action<PathRecorder> recordingStoppedCallback)
        {
            _manager = manager;
            _transformTracker = transformTracker;
            _pollRate = PathAnalysisManager.Instance.RecorderPollRate;
            _linkedGroup = group;
            bool wasAddedOnStartFrame = false;
            // The group sets its start time if this is its first recorder, and reports whether it
            // was created on this same frame.
            _linkedGroup.AddRecorderToGroup(this, out wasAddedOnStartFrame);

            _nodeAddedCallback = nodeAddedCallback;
            _recordingStoppedCallback = recordingStoppedCallback;
            
            transformTracker.LinkedRecorder = this;

            transformTracker.SetCompletionCheckPassedCallback(StopRecording);
            
            _path = new Path();
            _path.SetObjectName(transformTracker.Name);
            _path.SetType(transformTracker.ObjectType);

            // Node times use the group's clock, so all paths in one group share a time base.
            float timeOfStart = _linkedGroup.RealTimeSinceGroupStart;

            // if this is added to the group on the same frame as the group was created, that means
            // it's the reference recorder.The timeOfStart for the group will not otherwise be zero
            if (wasAddedOnStartFrame)
            {
                timeOfStart = 0;
            }
            
            var firstNode = new PathNode();
            firstNode.InitialiseAsFirstInPath(
                transformTracker.Position, 
                transformTracker.Rotation,
                timeOfStart);

            _path.SetStartNode(firstNode);
            _path.AddPathNode(firstNode);
            
            // This plain class cannot run coroutines itself, so the manager hosts the loop.
            _recordingCoroutine = _manager.StartCoroutine(MonitorRecording());
        }

        /// <summary>
        /// StartCoroutine runs this body at once up to the first yield, so the flag is already true
        /// when StartRecording returns.
        /// </summary>
        private IEnumerator MonitorRecording()
        {
            _recordingInProgress = true;
            _thisRecorderStartTime = DateTime.UtcNow;
            _transformTracker.StartCompletionChecking();
            
            while (_recordingInProgress)
            {
                var timeToAdd = TimeSpan.FromSeconds(_pollRate * (_elapsedPollTicks + 1));
                // WaitUntil is checked once per frame, so each sample lands on the first frame at
                // or after its due time.
                yield return new WaitUntil(() => DateTime.UtcNow >= _thisRecorderStartTime.Add(timeToAdd));

                CaptureSample();

                _elapsedPollTicks++;
            }
        }

        /// <summary>
        /// Acts only while the coroutine handle is set, so a second call does nothing. The final
        /// sample is taken before the flag is cleared, because CaptureSample records only while
        /// _recordingInProgress is true.
        /// </summary>
        public void StopRecording()
        {
            if (_recordingCoroutine != null)
            {
                _manager.StopCoroutine(_recordingCoroutine);
                _recordingCoroutine = null;

                CaptureSample();
                _transformTracker.Remove();
                _recordingInProgress = false;
                _recordingStoppedCallback(this);
            }
        }

        /// <summary>
        /// Each node is stamped with the time since the group started and chained after the path's
        /// current last node.
        /// </summary>
        public void CaptureSample()
        {
            if (_recordingInProgress)
            {
                var newPathNode = new PathNode();
                newPathNode.Initialise(
                    _transformTracker.Position,
                    _transformTracker.Rotation,
                    _linkedGroup.RealTimeSinceGroupStart,
                    _path.LastNode);

                _path.AddPathNode(newPathNode);
                _nodeAddedCallback(this);
            }
            else
            {
                Debug.LogError("CaptureSample called, but _recordingInProgress is false");
            }
        }
    }
}
