/*
 * Coordinates path recording for registered transform trackers. Trackers register and unregister
 * through the Notify methods, and _newTrackerReactionMode decides whether a new tracker starts a
 * PathRecorder at once, waits for the first component, or is left alone. Every recorder joins one
 * current PathRecorderGroup, which is created on demand under the next free analysis name. While
 * monitoring, the manager listens to BaseComponentManagerBase tracking changes so that components
 * gain or lose trackers. When the last recorder in the group stops, the group is stopped and
 * listeners are told through RecorderGroupStopped.
 */
using XR.ProductionLayout;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using System.Collections.Generic;
using System.Linq;
using XR.Utility;
using UnityEngine;
using System;

namespace Solrelia.PathAnalysis
{
	public class PathRecordingManager : MonoBehaviour
	{
		[SerializeField]
		List<PathAnalysisTransformTracker> _componentTransformTrackers = new List<PathAnalysisTransformTracker>();

		PathAnalysisManager _manager;

		public static PathRecordingManager Instance { get; private set; }

		PathRecorderGroup _currentRecorderGroup;
		public PathRecorderGroup CurrentGroup => _currentRecorderGroup;

		// True while this manager stops the group's recorders itself, which notifies (or not) on its own.
		bool _stoppingRecorderGroup;

		/// <summary>
		/// Prevents subscribing to the component manager's tracking event twice.
		/// </summary>
		bool _componentTrackingStateActionSubscribed;

		[SerializeField]
		NewTrackerReactionMode _newTrackerReactionMode;
		public NewTrackerReactionMode NewTrackerReactionMode => _newTrackerReactionMode;

		bool _hasInitialised;

		public Action<PathRecorderGroup> RecorderGroupStarted;
		public Action<PathRecorderGroup, bool> RecorderGroupStopped;
		public Action<PathRecorder> RecorderStopped;
		public Action<PathRecorder> NewRecorderStarted;
		public Action<NewTrackerReactionMode> NewTrackerReactionModeEntered;

		public void Initialise(PathAnalysisManager manager)
		{
			if (_hasInitialised == false)
			{
				Instance = this;
				_manager = manager;
				_hasInitialised = true;
			}
		}

		/// <summary>
		/// The flag is set around StopAllRecorders so that, if OnPathRecorderStopped runs, it does
		/// not raise the group-stopped notification; the group reference is then dropped.
		/// </summary>
		public void ClearCurrentRecorderGroup()
		{
			if (_currentRecorderGroup != null)
			{
				_stoppingRecorderGroup = true;
				_currentRecorderGroup.StopAllRecorders();
				_stoppingRecorderGroup = false;
				_currentRecorderGroup = null;
			}
		}

		public PathRecorder StartNewRecording(PathAnalysisTransformTracker transformTracker)
		{
			bool isNewGroup = false;

			if (_currentRecorderGroup == null)
			{
				// The new group's name is made unique against the names of the existing path
				// analysis definitions.
				List<string> allPathAnalyses = _manager.GetInstanceDefinitionsToList().Select(o => o.Name).ToList();
				_currentRecorderGroup = new PathRecorderGroup(UnityHelpers.GetNextAvailableName(PathAnalysisManager.DEFAULT_PATH_ANALYSIS_NAME, allPathAnalyses));
				isNewGroup = true;
			}

			PathRecorder recorder = new PathRecorder();
			recorder.StartRecording(this, _currentRecorderGroup, transformTracker, OnPathRecorderNodeAdded, OnPathRecorderStopped);

			// Any new recording turns on monitoring, even when the mode was set to None.
			StartMonitoringForComponentMovements();

			if (isNewGroup && RecorderGroupStarted != null)
			{
				RecorderGroupStarted(recorder.Group);
			}

			if (NewRecorderStarted != null)
			{
				NewRecorderStarted(recorder);
			}

			return recorder;
		}

		/// <summary>
		/// None unsubscribes and removes every tracker, while the other three modes subscribe;
		/// listeners then hear the new mode.
		/// </summary>
		public void SetNewTrackerReactionMode(NewTrackerReactionMode reactionMode)
		{
			_newTrackerReactionMode = reactionMode;

			switch (_newTrackerReactionMode)
			{
				case (NewTrackerReactionMode.None):
					StopMonitoringForComponentMovements();
					break;
				case (NewTrackerReactionMode.RecordAny):
				case (NewTrackerReactionMode.StartOnFirstComponent):
				case (NewTrackerReactionMode.UseNewestTracker):
					StartMonitoringForComponentMovements();
					break;
			}

			if (NewTrackerReactionModeEntered != null)
			{
				NewTrackerReactionModeEntered(_newTrackerReactionMode);
			}
		}

		public void EnsureTransformTrackersHaveRecorders()
		{
			if (_componentTransformTrackers == null)
			{
				return;
			}

			for (int i = 0; i < _componentTransformTrackers.Count; i++)
			{
				PathAnalysisTransformTracker transformTracker = _componentTransformTrackers[i];
				if (transformTracker.LinkedRecorder == null)
				{
					StartNewRecording(transformTracker);
				}
			}
		}

		void StartMonitoringForComponentMovements()
		{
			if (_componentTrackingStateActionSubscribed == false)
			{
				BaseComponentManagerBase.Instance.ComponentInstanceIsTrackingStateChanged += OnComponentInstanceIsTrackingStateChanged;
				_componentTrackingStateActionSubscribed = true;
			}
		}

		void StopMonitoringForComponentMovements()
		{
			if (_componentTrackingStateActionSubscribed)
			{
				if (_componentTransformTrackers != null
					&& _componentTransformTrackers.Count > 0)
				{
					// A copy is needed because Remove calls NotifyTransformTrackerRemoved, which
					// takes each tracker out of _componentTransformTrackers during the loop.
					PathAnalysisTransformTracker[] trackersToRemove = _componentTransformTrackers.ToArray();
					for (int i = 0; i < trackersToRemove.Length; i++)
					{
						trackersToRemove[i].Remove();
					}
				}

				BaseComponentManagerBase.Instance.ComponentInstanceIsTrackingStateChanged -= OnComponentInstanceIsTrackingStateChanged;
				_componentTrackingStateActionSubscribed = false;
			}
		}

		/// <summary>
		/// A component that starts tracking without a tracker gets one added and initialised, which
		/// registers it. When tracking stops, the tracker is removed only if
		/// ShouldRemoveOnComponentTrackingEnd allows it.
		/// </summary>
		void OnComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
		{
			if (_newTrackerReactionMode == NewTrackerReactionMode.None)
			{
				return;
			}

			PathAnalysisTransformTracker transformTracker = component.GetComponent<PathAnalysisTransformTracker>();

			if (transformTracker == null & isTracking)
			{
				transformTracker = component.gameObject.AddComponent<PathAnalysisTransformTracker>();
				transformTracker.Initialise(TrackedObjectType.Component);
			}

			if (isTracking == false && transformTracker != null)
			{
				if (transformTracker.ShouldRemoveOnComponentTrackingEnd)
				{
					transformTracker.Remove();
				}
			}
		}

		public void NotifyNewTransformTracker(PathAnalysisTransformTracker tracker)
		{
			if (!_componentTransformTrackers.Contains(tracker))
			{
				_componentTransformTrackers.Add(tracker);

				switch (_newTrackerReactionMode)
				{
					case (NewTrackerReactionMode.RecordAny):
						StartNewRecording(tracker);
						break;
					// The first Component tracker starts any orthogonal animations and its own
					// recording, then gives recorders to all earlier trackers that lack one, such
					// as the user or hands. It then switches to RecordAny so that later trackers
					// record at once.
					case (NewTrackerReactionMode.StartOnFirstComponent):
						if (tracker.ObjectType == TrackedObjectType.Component)
						{
							if (OrthogonalAnimation.OrthogonalAnimationManager.Instance != null)
							{
								OrthogonalAnimation.OrthogonalAnimationManager.Instance.StartAnimations();
							}
							StartNewRecording(tracker);
							EnsureTransformTrackersHaveRecorders();

							SetNewTrackerReactionMode(NewTrackerReactionMode.RecordAny);
						}
						break;
				}
			}
		}

		public void NotifyTransformTrackerRemoved(PathAnalysisTransformTracker tracker)
		{
			if (_componentTransformTrackers.Contains(tracker))
			{
				_componentTransformTrackers.Remove(tracker);

				bool activelyRecordingForNewTrackers = false;
				// Only RecordAny and UseNewestTracker stop the removed tracker's recorder; in
				// other modes that recording keeps running.
				switch (_newTrackerReactionMode)
				{
					case (NewTrackerReactionMode.RecordAny):
					case (NewTrackerReactionMode.UseNewestTracker):
						activelyRecordingForNewTrackers = true;
						break;
				}

				if (activelyRecordingForNewTrackers)
				{
					tracker.LinkedRecorder.StopRecording();
				}
			}
		}

		void OnPathRecorderNodeAdded(PathRecorder recorder)
		{
		}

		/// <summary>
		/// A recorder from another group is ignored. When no recorder in the group is still in
		/// progress, monitoring stops (which also removes every tracker), the group is stopped as
		/// not cancelled, and listeners are notified unless this manager is the one stopping the
		/// group.
		/// </summary>
		void OnPathRecorderStopped(PathRecorder recorder)
		{
			if (_currentRecorderGroup.Contains(recorder) == false)
			{
				Debug.LogError("Recorder Stopped that was not in current recorder group, returning");
				return;
			}

			bool hasRecordersInProgress = _currentRecorderGroup.HasRecordersInProgress;
			Debug.LogWarning("OnPathRecorderStopped, recorder group hasRecordersInProgress = " + hasRecordersInProgress);
			if (hasRecordersInProgress == false)
			{
				// Assume all recording is done? Stop monitoring component movements
				Debug.LogWarning("No recorders in progress, so stopping entire recorder group");
				StopMonitoringForComponentMovements();
				_currentRecorderGroup.StopGroup(false);
				if (!_stoppingRecorderGroup)
				{
					NotifyRecorderGroupStopped(_currentRecorderGroup, false);
				}
			}
		}

		/// <summary>
		/// Unlike ClearCurrentRecorderGroup, this keeps the group reference; the flag only
		/// suppresses the notification from OnPathRecorderStopped while StopGroup runs.
		/// </summary>
		public void StopCurrentRecorderGroup(bool isCancellation)
		{
			if (_currentRecorderGroup != null)
			{
				_stoppingRecorderGroup = true;
				_currentRecorderGroup.StopGroup(isCancellation);
				_stoppingRecorderGroup = false;
			}
		}

		/// <summary>
		/// A cancelled group is cleared before listeners are called, so CurrentGroup is already
		/// null inside their handlers.
		/// </summary>
		public void NotifyRecorderGroupStopped(PathRecorderGroup stoppedGroup, bool isCancelled)
		{
			if (isCancelled)
			{
				ClearCurrentRecorderGroup();
			}

			if (RecorderGroupStopped != null)
			{
				RecorderGroupStopped(stoppedGroup, isCancelled);
			}
		}
	}
}
