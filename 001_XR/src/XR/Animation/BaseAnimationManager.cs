/*
 * Creates and tracks one AnimationController per model instance id and routes incoming network
 * commands to their view models. Commands for an instance that is not yet tracked or not
 * PlaybackReady are queued, one per instance and kind. A single ProcessRequests coroutine retries
 * them every half second once the application has finished loading, and drops any that still fail
 * after about two minutes. The first manager to wake becomes the static Instance, and Created and
 * Destroyed let subclasses react to gaining or losing that role.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;
using XR.MultiUserClient;

namespace XR.Animation
{
    public class BaseAnimationManager : MonoBehaviour, IAnimationManager, IAnimationActionHandler
    {
        [SerializeField]
        AnimationController _animationExperienceManagerPrefab;

        //Animation Control Panel
        public static IAnimationManager Instance { get; private set; }
        public IAnimationUI InterfacePanel { get; protected set; }

        public IAnimationActionHandler AnimationHandler { get { return this; } }

        //If false, then some user has taken control of the animation and is broadcasting it to the room. Allows only that person to
        // then control it until someone else clicks the control button
        [SerializeField]
        bool _isActive = true;
        public bool IsInControl { get { return _isActive; } }
        public System.Action<bool> InControlStatusChanged { get; set; }

        //track these so there is only 1 per model in the loaded model list
        protected Dictionary<int, AnimationController> _animationExperienceManagers = new Dictionary<int, AnimationController>();

        /// <summary>
        /// Pending change-animation and playback commands keyed by instance id. A later command for
        /// the same id replaces the stored one, so only the newest of each kind is kept.
        /// </summary>
        readonly Dictionary<int, System.Action> _delayedAnimationRequests = new Dictionary<int, System.Action>();
        readonly Dictionary<int, System.Action> _delayedPlaybackRequests = new Dictionary<int, System.Action>();

        /// <summary>
        /// Prevents a second ProcessRequests coroutine from starting while one is draining the
        /// queues.
        /// </summary>
        bool _isProcessingRequests;

        public void SetActiveState(bool isActive)
        {
            _isActive = isActive;
            InControlStatusChanged?.Invoke(_isActive);
        }

        public void NetworkedCommand(int instanceId, int animationCommandType, int frameNumber, bool loop)
        {
            // Applies the command at once when the controller exists and is ready; otherwise it is
            // stored. The stored lambda looks the controller up only when it runs, so it also
            // works for a controller added after queuing.
            if (_animationExperienceManagers.TryGetValue(instanceId, out var animationController) && animationController.AnimationVM.PlaybackReady)
            {
                _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop);
            }
            else
            {
                if (_delayedPlaybackRequests.ContainsKey(instanceId))
                {
                    _delayedPlaybackRequests[instanceId] = () =>
                    {
                        _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop);
                    };
                }
                else
                {
                    _delayedPlaybackRequests.Add(instanceId, () =>
                    {
                        _animationExperienceManagers[instanceId].AnimationVM.NetworkedPlaybackCommand(animationCommandType, frameNumber, loop);
                    });
                }

                if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
            }
        }

        public void ChangeAnimation(int instanceId, int animationDefinitionId, int animationId)
        {
            // Same immediate-or-queue rule as NetworkedCommand, using the separate
            // change-animation queue.
            if (_animationExperienceManagers.TryGetValue(instanceId, out var animationController) && animationController.AnimationVM.PlaybackReady)
            {
                _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId);
            }
            else
            {
                if (_delayedAnimationRequests.ContainsKey(instanceId))
                {
                    _delayedAnimationRequests[instanceId] = () =>
                    {
                        _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId);
                    };
                }
                else
                {
                    _delayedAnimationRequests.Add(instanceId, () =>
                    {
                        _animationExperienceManagers[instanceId].AnimationVM.NetworkedChangeAnimationCommand(animationDefinitionId, animationId);
                    });
                }

                if (!_isProcessingRequests) StartCoroutine(ProcessRequests());
            }
        }

        public virtual void SetAnimationAvailable(bool animationAvailable) {}
        public virtual void ManageNewAnimationExperience(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> animationExperiences)
        {
            // Initialise runs before loading so the view model is linked before it raises any
            // notification. Dictionary.Add throws if the instance id is already tracked, so an
            // existing id has to be removed first.
            AnimationController animMan = Instantiate(_animationExperienceManagerPrefab, transform).GetComponent<AnimationController>();
            animMan.Initialise(this);
            _animationExperienceManagers.Add(instanceId, animMan);
            animMan.LoadAnimationExperiences(instanceId, modelTransform, modelFile, animationExperiences);

            UpdateAnimationUIAvailablity();
        }

        public void RemoveTrackedAnimationExperience(int instanceId)
        {
            if(_animationExperienceManagers.ContainsKey(instanceId))
            {
                _animationExperienceManagers[instanceId].DestroyExperience();
                _animationExperienceManagers.Remove(instanceId);
            }

            UpdateAnimationUIAvailablity();
        }

        public virtual void ClearAnimationPanels()
        {
            // Destroys every controller first and clears the dictionary afterwards, because
            // removing entries inside the foreach would break the enumeration.
            foreach (int ID in _animationExperienceManagers.Keys)
            {
                _animationExperienceManagers[ID].DestroyExperience();
            }

            _animationExperienceManagers.Clear();

            UpdateAnimationUIAvailablity();
        }

        public void SetAnimationInterfacePanel(IAnimationUI interfacePanel)
        {
            InterfacePanel = interfacePanel;
        }

        void UpdateAnimationUIAvailablity()
        {
            ApplicationManager.Instance.SetAnimationAvailable(_animationExperienceManagers.Count > 0);
        }

        IEnumerator ProcessRequests()
        {
            if (_isProcessingRequests) yield break;

            _isProcessingRequests = true;

            List<int> processedAnimationRequests = new List<int>();
            Dictionary<int, int> failAnimationCounts = new Dictionary<int, int>();

            List<int> processedPlaybackRequests = new List<int>();
            Dictionary<int, int> failPlaybackCounts = new Dictionary<int, int>();

            // The first retry pass waits until the application reports that everything is loaded.
            if (!ApplicationManager.Instance.IsEverythingLoaded)
            {
                yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
            }

            while (_delayedAnimationRequests.Count > 0 || _delayedPlaybackRequests.Count > 0)
            {
                // A realtime wait, so the half-second retry interval does not depend on
                // Time.timeScale.
                yield return new WaitForSecondsRealtime(0.5f);

                processedAnimationRequests.Clear();
                processedPlaybackRequests.Clear();

                foreach (System.Collections.Generic.KeyValuePair<int, System.Action> request in _delayedAnimationRequests)
                {
                    int instanceId = request.Key;

                    if (_animationExperienceManagers.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
                    {
                        request.Value.Invoke();
                        processedAnimationRequests.Add(instanceId);
                    }
                    else
                    {
                        if (failAnimationCounts.ContainsKey(instanceId))
                        {
                            failAnimationCounts[instanceId]++;
                        }
                        else
                        {
                            failAnimationCounts.Add(instanceId, 1);
                        }
                    }
                }

                foreach (System.Collections.Generic.KeyValuePair<int, System.Action> request in _delayedPlaybackRequests)
                {
                    int instanceId = request.Key;

                    // A playback command waits while a change-animation command for the same
                    // instance is pending. Processed animation requests are removed only after
                    // both passes, so such a playback command runs no earlier than the next pass,
                    // once the animation has switched.
                    if (_animationExperienceManagers.ContainsKey(instanceId) && !_delayedAnimationRequests.ContainsKey(instanceId) && _animationExperienceManagers[instanceId].AnimationVM.PlaybackReady)
                    {
                        request.Value.Invoke();
                        processedPlaybackRequests.Add(instanceId);
                    }
                    else
                    {
                        if (failPlaybackCounts.ContainsKey(instanceId))
                        {
                            failPlaybackCounts[instanceId]++;
                        }
                        else
                        {
                            failPlaybackCounts.Add(instanceId, 1);
                        }
                    }
                }

                //Fail requests after 2 minutes
                foreach (int instanceId in failAnimationCounts.Keys)
                {
                    // Counts rise once per failed pass of 0.5 s, so more than 240 failures means
                    // over 120 s. The count is kept per instance id and survives a replacement
                    // command, so a newer request continues the old count.
                    if (failAnimationCounts[instanceId] > 240) processedAnimationRequests.Add(instanceId);
                }

                // Dropped requests are removed the same way as executed ones, without being run.
                foreach (int instanceId in processedAnimationRequests)
                {
                    _delayedAnimationRequests.Remove(instanceId);

                    if(failAnimationCounts.ContainsKey(instanceId)) failAnimationCounts.Remove(instanceId);
                }

                foreach (int instanceId in failPlaybackCounts.Keys)
                {
                    if (failPlaybackCounts[instanceId] > 240) processedPlaybackRequests.Add(instanceId);
                }

                foreach (int instanceId in processedPlaybackRequests)
                {
                    _delayedPlaybackRequests.Remove(instanceId);

                    if (failPlaybackCounts.ContainsKey(instanceId)) failPlaybackCounts.Remove(instanceId);
                }
            }

            // Both queues are empty here; the next queued command starts a fresh coroutine.
            _isProcessingRequests = false;
        }

        void Initialise()
        {
            // A manager that wakes later leaves Instance unchanged and gets no Created call.
            if (Instance == null)
            {
                Instance = this;
                Created();
            }
        }

        protected virtual void Created() { }
        protected virtual void Destroyed() { }

        void Awake()
        {
            Initialise();
        }

        protected virtual void OnDestroy()
        {
            // Only the registered manager clears the static reference and calls Destroyed.
            if (Instance == this)
            {
                Instance = null;
                Destroyed();
            }
        }
    }
}
