/*
 * Marks a GameObject whose pose is recorded as a path. Initialise derives a display name from the
 * tracked type, links to an AnalysisTargetComponent on the same object if there is one, and
 * registers with PathRecordingManager. Remove unregisters the tracker and destroys only this
 * component, not its GameObject. It can also run a per-frame completion check that calls a
 * callback once a supplied predicate returns true.
 */
using XR.ProductionLayout;
using XR.ProductionLayout.ComponentManipulationAnalysis;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
	public class PathAnalysisTransformTracker : MonoBehaviour
	{
		[SerializeField]
		string _name;
		public string Name => _name;

		[SerializeField]
		TrackedObjectType _type;
		public TrackedObjectType ObjectType => _type;

		[SerializeField]
		float _pollRate;

		AnalysisTargetComponent _linkedCMATargetComponent;

		/// <summary>
		/// Set from outside; PathRecordingManager reads it to decide whether this tracker still
		/// needs a recorder.
		/// </summary>
		PathRecorder _linkedRecorder;
		public PathRecorder LinkedRecorder { get => _linkedRecorder; set => _linkedRecorder = value; }

		public Vector3 Position => transform.position;
		public Quaternion Rotation => transform.rotation;

		Action _completionCheckPassedCallback;
		Func<bool> _completionCheckFunction;
		Coroutine _completionCheckCoroutine;
		bool _completionCheckHasPassed;

		/// <summary>
		/// The tracker may be removed when no target is linked, or when the linked target is no
		/// longer a current target, so a tracker on a current CMA target survives the end of
		/// tracking.
		/// </summary>
		public bool ShouldRemoveOnComponentTrackingEnd => (_linkedCMATargetComponent == null) || (_linkedCMATargetComponent.IsCurrentTarget == false);

		public void Initialise(TrackedObjectType type)
		{
			_name = GetNameFromType(gameObject, type);
			_type = type;

			AnalysisTargetComponent linkedCMAComponent = GetComponent<AnalysisTargetComponent>();
			if (linkedCMAComponent != null)
			{
				SetLinkedCMATargetComponent(linkedCMAComponent);
			}
			PathRecordingManager.Instance.NotifyNewTransformTracker(this);
		}

		public virtual void Remove()
		{
			PathRecordingManager.Instance.NotifyTransformTrackerRemoved(this);
			Destroy(this);
		}

		/// <summary>
		/// Component trackers are named by instance id, and an id is assigned first when it is
		/// still -1. A missing ComponentInstance logs an error and gives an empty name, and so does
		/// any type not handled here.
		/// </summary>
		static string GetNameFromType(GameObject gO, TrackedObjectType type)
		{
			string name = "";
			switch (type)
			{
				case (TrackedObjectType.User):
					name = "User Position";
					break;
				case (TrackedObjectType.Component):
					ComponentInstance compInstance = gO.GetComponent<ComponentInstance>();
					if (compInstance != null)
					{
						if (compInstance.InstanceId == -1)
						{
							compInstance.AssignInstanceId();
						}
						name = compInstance.InstanceId.ToString();
					}
					else
					{
						Debug.LogError("For Component tracking, couldn't find ComponentInstance");
					}
					break;
				case (TrackedObjectType.RightHand):
					name = "User Right Hand Position";
					break;
				case (TrackedObjectType.LeftHand):
					name = "User Left Hand Position";
					break;
			}

			return name;
		}

		public void SetLinkedCMATargetComponent(AnalysisTargetComponent cmaTargetComponentToLink)
		{
			// The equality guard means the target is told about this tracker only when the link
			// actually changes.
			if (_linkedCMATargetComponent != cmaTargetComponentToLink)
			{
				_linkedCMATargetComponent = cmaTargetComponentToLink;
				_linkedCMATargetComponent.SetLinkedPathAnalysisTransformTracker(this);
			}
		}

		public void SetCompletionCheckFunction(Func<bool> completionCheckFunction, bool startCheckingNow)
		{
			_completionCheckFunction = completionCheckFunction;
			if (startCheckingNow)
			{
				StartCompletionChecking();
			}
		}

		/// <summary>
		/// Any running check loop is stopped first so only one coroutine evaluates the predicate.
		/// </summary>
		public void StartCompletionChecking()
		{
			if (_completionCheckCoroutine != null)
			{
				StopCoroutine(_completionCheckCoroutine);
			}
			_completionCheckCoroutine = StartCoroutine(PerformCompletionCheckEveryFrame());
		}

		public void SetCompletionCheckPassedCallback(Action completionCheckPassedCallback)
		{
			_completionCheckPassedCallback = completionCheckPassedCallback;
		}

		/// <summary>
		/// The loop ends once the check passes or when the function is null.
		/// _completionCheckHasPassed is never reset in this class, so after one pass, starting the
		/// checks again exits at once and the callback is not called a second time.
		/// </summary>
		IEnumerator PerformCompletionCheckEveryFrame()
		{
			while (_completionCheckHasPassed == false && _completionCheckFunction != null)
			{
				if (_completionCheckFunction())
				{
					_completionCheckHasPassed = true;
					if (_completionCheckPassedCallback != null)
					{
						_completionCheckPassedCallback();
					}
				}
				yield return null;
			}
		}
	}
}
