/*
 * Drives frame-by-frame playback of a model's animation definitions and keeps several users in
 * step. Transport methods such as Play, Pause or Beginning only set CurrentPlaybackMode, switch
 * the mesh colliders off and, for the presenter, send mode, frame and loop flag to the action
 * listener. The timer-driven MonitorPlayback then moves Frame and poses the model through the
 * current AnimationDefinition. Remote commands come in through NetworkedPlaybackCommand and
 * NetworkedChangeAnimationCommand and reuse the same methods. Every change of frame, mode,
 * readiness, loop flag or frameset is reported through the linked IAnimationController's
 * delegates, so SetLinkedAnimationExperience must run before ShowAnimationView or any playback
 * call.
 */
using System.Collections.Generic;
using UnityEngine;
using XR.MultiUserClient;
using XR.Visibility;

namespace XR.Animation
{
    public class AnimationViewModel : MonoBehaviour
    {
        /// <summary>
        /// Receives every change notification. It is dereferenced without a null check, so it must
        /// be set before any of the property setters below can fire.
        /// </summary>
        IAnimationController _linkedAnimationExperience;
        List<AnimationDefinition> _animationDefinitions = new List<AnimationDefinition>();
        AnimationDefinition _animationDef;

        public int CurrentFrame { get { return Frame; } }
        public int FrameCount { get { return _frameCount; } }
        public AnimationDefinition AnimationDef { get { return _animationDef; } }
        public int CurrentFramesetIndex { get { return _framesetIndex; } }
        /// <summary>
        /// Indexes the current definition's frameset list, so it throws until ShowAnimationView has
        /// set _animationDef.
        /// </summary>
        public string CurrentFramesetName { get { return _animationDef.AnimationFrameset[_framesetIndex].Name; } }

        int _frame;
        /// <summary>
        /// Setting an unchanged value raises nothing. MonitorPlayback steps this property before
        /// wrapping or clamping, so observers can be told of -1 or _frameCount + 1 for one
        /// notification before the corrected value follows.
        /// </summary>
        public int Frame
        {
            get { return _frame; }
            private set
            {
                if (value != _frame)
                {
                    _frame = value;
                    _linkedAnimationExperience.AnimationFrameChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Index of the last frame, not the number of frames: a frameset of 48 frames gives 47, so
        /// Frame runs from 0 to 47.
        /// </summary>
        int _frameCount;

        float _scale;
        bool _loopEnabled;

        AnimationPlaybackMode _currentPlaybackMode = AnimationPlaybackMode.None;
        public AnimationPlaybackMode CurrentPlaybackMode
        {
            get { return _currentPlaybackMode; }
            private set
            {
                if (value != _currentPlaybackMode)
                {
                    _currentPlaybackMode = value;
                    _linkedAnimationExperience.AnimationPlaybackModeChanged?.Invoke(_currentPlaybackMode);
                }
            }
        }

        /// <summary>
        /// Read only in Awake to set the timer interval, so changing it later does not change the
        /// running tick rate.
        /// </summary>
        [SerializeField]
        int _standardPlaybackFPS = 24;
        /// <summary>
        /// At 24 FPS this is 1/24 ≈ 0.0417 s; the fast time is half of that, ≈ 0.0208 s, and is
        /// also the MonitorPlayback tick interval.
        /// </summary>
        float _standardPlaybackFrameTime;
        float _fastPlaybackFrameTime;

        /// <summary>
        /// Lets Play and Rewind step only on every second tick: a tick at 0 just raises it to 1,
        /// and the next tick steps one frame and resets it to 0. That gives 24 frames per second
        /// against 48 for FastForward and FastRewind.
        /// </summary>
        int _loopsSinceLastFramePlayed;

        /// <summary>
        /// Last state applied by SetCollidersEnabledState, so repeated calls return early.
        /// Colliders start enabled.
        /// </summary>
        bool _collidersEnabled = true;

        Transform _modelRoot;
        MeshCollider[] _colliders;

        IAnimationActionListener _animationActionListener;

        int _instanceId;

        int _definitionIndex;
        int _framesetIndex;

        bool _playbackReady = false;
        /// <summary>
        /// Stays false when no BaseNetworkClientMain exists, and then nothing is broadcast.
        /// </summary>
        bool _isPresenter;

        /// <summary>
        /// BaseAnimationManager queues network commands for this instance while this is false. It
        /// is dropped and raised again around each definition or frameset change, so listeners see
        /// both transitions.
        /// </summary>
        public bool PlaybackReady
        {
            get { return _playbackReady; }
            private set
            {
                if (value != _playbackReady)
                {
                    _playbackReady = value;
                    _linkedAnimationExperience.AnimationPlaybackReadyStateChanged?.Invoke(_playbackReady);
                }
            }
        }

        public bool LoopEnabled
        {
            get { return _loopEnabled; }
            private set
            {
                if (value != _loopEnabled)
                {
                    _loopEnabled = value;
                    _linkedAnimationExperience.AnimationLoopEnabledChanged?.Invoke(_loopEnabled);
                }
            }
        }

        /// <summary>
        /// Always starts on the first definition and its first frameset. Colliders are gathered
        /// including inactive children, so later enable and disable passes also reach parts that
        /// are currently hidden. Readiness is raised only after the pose has been set up.
        /// </summary>
        public void ShowAnimationView(int instanceId, List<AnimationDefinition> animationDefinitions, Transform modelRoot = null, float scale = 1)
        {
            _instanceId = instanceId;
            _animationDefinitions = animationDefinitions;
            _modelRoot = modelRoot;
            _scale = scale;

            _animationDef = _animationDefinitions[0];
            _frameCount = _animationDef.AnimationFrameset[0].FrameCount - 1;
            _animationDef.SetupAnimations(_modelRoot, _scale);

            _colliders = _modelRoot.GetComponentsInChildren<MeshCollider>(true);

            PlaybackReady = true;
        }

        public void SetLinkedAnimationExperience(IAnimationController animExp)
        {
            _linkedAnimationExperience = animExp;
        }

        /// <summary>
        /// Switches definition and always falls back to its first frameset. Frame is kept but
        /// clamped to the new last index, e.g. Frame 60 with a new last index of 47 becomes 47. The
        /// presenter sends definition and frameset so other clients follow, and frameset observers
        /// are told even though only the definition changed.
        /// </summary>
        public void ChangeSelectedAnimationDefinition(int animDefinitionIndex)
        {
            PlaybackReady = false;

            _definitionIndex = animDefinitionIndex;
            _framesetIndex = 0;

            _animationDef = _animationDefinitions[_definitionIndex];
            _frameCount = _animationDef.AnimationFrameset[_framesetIndex].FrameCount - 1;
            if (Frame > _frameCount) Frame = _frameCount;
            _animationDef.SetupAnimations(_modelRoot, _scale);

            PlaybackReady = true;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.ChangeAnimation(_instanceId, _definitionIndex, _framesetIndex);
            }

            AnnounceFramesetChanged();
        }

        public void ChangeSelectedAnimationFrameset(int framesetIndex)
        {
            // Selecting the frameset already in use does nothing, so readiness does not flicker.
            if (framesetIndex == _framesetIndex) return;

            PlaybackReady = false;

            // Beginning followed by Pause leaves the mode at Pause before any tick runs, so the
            // Beginning jump never executes. Together they halt playback, switch colliders off
            // and, for a presenter, send both commands. The next Pause tick re-enables the
            // colliders.
            Beginning();
            Pause();

            _framesetIndex = framesetIndex;

            _animationDef.SelectFrameset(_modelRoot, _framesetIndex);
            _frameCount = _animationDef.AnimationFrameset[_framesetIndex].FrameCount - 1;

            //keep on the same frame number with new frameset
            Frame = _animationDef.GetFramesetFrameNumber();

            PlaybackReady = true;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.ChangeAnimation(_instanceId, _definitionIndex, _framesetIndex);
            }

            AnnounceFramesetChanged();
        }

        public void FastRewind()
        {
            // Ignored if already fast-rewinding, or at frame 0 with looping off, because there is
            // nowhere to go. With looping on, starting from 0 wraps to the last frame on the first
            // tick.
            if (CurrentPlaybackMode == AnimationPlaybackMode.FastRewind || (Frame == 0 && !LoopEnabled)) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.FastRewind;

            if (_animationActionListener != null && _isPresenter)
            {
                // Sends the frame at which the command was given, so receivers jump there before
                // entering the same mode.
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.FastRewind, Frame, LoopEnabled);
            }
        }

        public void Rewind()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Rewind || (Frame == 0 && !LoopEnabled)) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.Rewind;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Rewind, Frame, LoopEnabled);
            }
        }

        /// <summary>
        /// The single-step modes have no edge guard; the next tick handles the first or last frame
        /// by wrapping or staying put.
        /// </summary>
        public void PreviousFrame()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Previous) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.Previous;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Previous, Frame, LoopEnabled);
            }
        }

        public void Pause()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Pause) return;

            CurrentPlaybackMode = AnimationPlaybackMode.Pause;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Pause, Frame, LoopEnabled);
            }
        }

        public void NextFrame()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Next) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.Next;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Next, Frame, LoopEnabled);
            }
        }

        public void Play()
        {
            // Ignored if already playing, or at the last frame with looping off.
            if (CurrentPlaybackMode == AnimationPlaybackMode.Play || (Frame == FrameCount && !LoopEnabled)) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.Play;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Play, Frame, LoopEnabled);
            }
        }

        public void FastForward()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.FastForward || (Frame == FrameCount && !LoopEnabled)) return;

            SetCollidersEnabledState(false);

            CurrentPlaybackMode = AnimationPlaybackMode.FastForward;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.FastForward, Frame, LoopEnabled);
            }
        }

        public void Beginning()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.Beginning) return;

            CurrentPlaybackMode = AnimationPlaybackMode.Beginning;

            SetCollidersEnabledState(false);

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.Beginning, Frame, LoopEnabled);
            }
        }

        public void End()
        {
            if (CurrentPlaybackMode == AnimationPlaybackMode.End) return;

            CurrentPlaybackMode = AnimationPlaybackMode.End;

            SetCollidersEnabledState(false);

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)AnimationPlaybackMode.End, Frame, LoopEnabled);
            }
        }

        /// <summary>
        /// Sends the current mode again with the new loop flag, so receivers change looping without
        /// changing what they play.
        /// </summary>
        public void SetLoopEnabled(bool loopEnabled)
        {
            LoopEnabled = loopEnabled;

            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.PlayAnimation(_instanceId, (int)CurrentPlaybackMode, Frame, LoopEnabled);
            }
        }

        public void RemoveAnimation()
        {
            if (_animationActionListener != null && _isPresenter)
            {
                _animationActionListener.RemoveAnimation(_instanceId);
            }
        }

        /// <summary>
        /// Frame is set first so the transport call below, whose guards test Frame, sees the
        /// sender's position. If this client is already in the requested mode, that call returns
        /// early but the frame is still synced. Mode values not listed, such as None, only update
        /// frame and loop.
        /// </summary>
        public void NetworkedPlaybackCommand(int commandType, int frame, bool loop)
        {
            Frame = frame;
            // SetLoopEnabled also rebroadcasts when this client is presenter.
            if (LoopEnabled != loop) SetLoopEnabled(loop);

            switch ((AnimationPlaybackMode)commandType)
            {
                case AnimationPlaybackMode.FastRewind:
                    FastRewind();
                    break;
                case AnimationPlaybackMode.Rewind:
                    Rewind();
                    break;
                case AnimationPlaybackMode.Previous:
                    PreviousFrame();
                    break;
                case AnimationPlaybackMode.Pause:
                    Pause();
                    // Pause never poses the model in MonitorPlayback, so the received frame is
                    // posed here directly, with colliders off during the pose change and back on
                    // afterwards.
                    SetCollidersEnabledState(false);
                    _animationDef.PlayFrameset(_modelRoot, Frame);
                    SetCollidersEnabledState(true);
                    break;
                case AnimationPlaybackMode.Next:
                    NextFrame();
                    break;
                case AnimationPlaybackMode.Play:
                    Play();
                    break;
                case AnimationPlaybackMode.FastForward:
                    FastForward();
                    break;
                case AnimationPlaybackMode.Beginning:
                    Beginning();
                    break;
                case AnimationPlaybackMode.End:
                    End();
                    break;
            }
        }

        /// <summary>
        /// A different definition resets to frameset 0, so animationFrameset is ignored then. Only
        /// when the definition matches is the frameset applied, and an unchanged frameset does
        /// nothing.
        /// </summary>
        public void NetworkedChangeAnimationCommand(int animationDefinition, int animationFrameset)
        {
            if (animationDefinition != _definitionIndex)
            {
                ChangeSelectedAnimationDefinition(animationDefinition);
            }
            else
            {
                ChangeSelectedAnimationFrameset(animationFrameset);
            }
        }

        /// <summary>
        /// When enabling, colliders that carry a HiddenItem component are skipped so hidden parts
        /// stay non-interactive; disabling applies to all of them. With no colliders only the
        /// stored flag changes.
        /// </summary>
        void SetCollidersEnabledState(bool collidersEnabled)
        {
            if (collidersEnabled == _collidersEnabled) return;

            if (_colliders != null && _colliders.Length > 0)
            {
                foreach (MeshCollider collider in _colliders)
                {
                    if (collidersEnabled && collider.GetComponent<HiddenItem>()) continue;

                    collider.enabled = collidersEnabled;
                }
            }

            _collidersEnabled = collidersEnabled;
        }

        void PresenterStateChanged(bool isPresenter)
        {
            _isPresenter = isPresenter;
        }

        void AnnounceFramesetChanged()
        {
            _linkedAnimationExperience.AnimationFramesetChanged?.Invoke(_framesetIndex);
        }

        void Awake()
        {
            // A null listener means no command is ever broadcast.
            _animationActionListener = ApplicationManager.Instance.AnimationActionListener;

            if(BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange += PresenterStateChanged;
                // Applies the current presenter state right away, so it is known before the first
                // change event.
                PresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
            }

            _standardPlaybackFrameTime = 1.0f/_standardPlaybackFPS;
            _fastPlaybackFrameTime = _standardPlaybackFrameTime/2;

            // Starts the playback tick at once, about 48 times a second. MonitorPlayback returns
            // until a definition has been loaded.
            InvokeRepeating("MonitorPlayback", 0, _fastPlaybackFrameTime);
        }

        void OnDestroy()
        {
            // Stops the tick and unsubscribes, so a destroyed view model receives no more
            // presenter changes.
            CancelInvoke("MonitorPlayback");

            if(BaseNetworkClientMain.Instance != null)
            {
                BaseNetworkClientMain.Instance.OnPresenterStateChange -= PresenterStateChanged;
            }
        }

        /// <summary>
        /// Runs one step of the current mode per tick. Play, Rewind, FastForward and FastRewind
        /// keep running until they reach an end with looping off, then re-enable colliders and set
        /// the mode to None. Previous, Next, Beginning and End run once and then set None.
        /// </summary>
        void MonitorPlayback()
        {
            if (_animationDef == null) return;

            switch (CurrentPlaybackMode)
            {
                case AnimationPlaybackMode.FastRewind:

                    // Steps back on every tick. With last index 47 and Frame 0: looping on gives
                    // -1, then 47, and that pose is played. Looping off sets Frame back to 0 and
                    // stops without posing again, since frame 0 was posed on the previous tick.
                    Frame--;

                    if (Frame < 0)
                    {
                        if (LoopEnabled)
                        {
                            Frame = _frameCount;
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        else
                        {
                            Frame = 0;

                            SetCollidersEnabledState(true);
                            CurrentPlaybackMode = AnimationPlaybackMode.None;
                        }
                    }
                    else
                    {
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                    }

                    _loopsSinceLastFramePlayed = 0;

                    break;
                case AnimationPlaybackMode.Rewind:
                    // Same as FastRewind but only on every second tick, so it runs at half the
                    // fast speed.
                    if(_loopsSinceLastFramePlayed > 0)
                    {
                        Frame--;

                        if (Frame < 0)
                        {
                            if (LoopEnabled)
                            {
                                Frame = _frameCount;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                Frame = 0;

                                SetCollidersEnabledState(true);
                                CurrentPlaybackMode = AnimationPlaybackMode.None;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }

                        _loopsSinceLastFramePlayed = 0;
                    }
                    else
                    {
                        _loopsSinceLastFramePlayed++;
                    }

                    break;
                case AnimationPlaybackMode.Previous:

                    // At frame 0 with looping off Frame stays 0 and no pose is played; in every
                    // case the step ends the mode.
                    Frame--;

                    if (Frame < 0)
                    {
                        if (LoopEnabled) 
                        {
                            Frame = _frameCount;
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        else
                        {
                            Frame = 0;
                        }
                    }
                    else
                    {
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                    }

                    SetCollidersEnabledState(true);
                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                    break;
                case AnimationPlaybackMode.Pause:

                    //for face to face we want some colliders on, but not for movement and animation controls
                    SetCollidersEnabledState(true);

                    break;
                case AnimationPlaybackMode.Next:

                    // Past the last frame with looping off, the decrement returns Frame to the
                    // last index, so the step has no visible effect.
                    Frame++;

                    if (Frame > _frameCount)
                    {
                        if (LoopEnabled) 
                        {
                            Frame = 0;
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        else
                        {
                            Frame--;
                        }
                    }
                    else
                    {
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                    }

                    SetCollidersEnabledState(true);
                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                    break;
                case AnimationPlaybackMode.Play:

                    // Steps only on every second tick. With last index 47 and looping on, Frame 47
                    // becomes 48 and then wraps to 0.
                    if (_loopsSinceLastFramePlayed > 0) {

                        Frame++;

                        if (Frame > _frameCount)
                        {
                            if (LoopEnabled)
                            {
                                Frame = 0;
                                _animationDef.PlayFrameset(_modelRoot, Frame);
                            }
                            else
                            {
                                Frame--;

                                SetCollidersEnabledState(true);
                                CurrentPlaybackMode = AnimationPlaybackMode.None;
                            }
                        }
                        else
                        {
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }

                        _loopsSinceLastFramePlayed = 0;
                    }
                    else
                    {
                        _loopsSinceLastFramePlayed++;
                    }

                    break;
                case AnimationPlaybackMode.FastForward:

                    // Steps on every tick, twice the Play rate, with the same wrap or stop at the
                    // last frame.
                    Frame++;

                    if (Frame > _frameCount)
                    {
                        if (LoopEnabled)
                        {
                            Frame = 0;
                            _animationDef.PlayFrameset(_modelRoot, Frame);
                        }
                        else
                        {
                            Frame--;

                            SetCollidersEnabledState(true);
                            CurrentPlaybackMode = AnimationPlaybackMode.None;
                        }
                    }
                    else
                    {
                        _animationDef.PlayFrameset(_modelRoot, Frame);
                    }

                    _loopsSinceLastFramePlayed = 0;

                    break;
                case AnimationPlaybackMode.Beginning:
                    // Jumps straight to the first frame and poses it in one tick, then ends the
                    // mode.
                    Frame = 0;
                    _animationDef.PlayFrameset(_modelRoot, Frame);

                    SetCollidersEnabledState(true);
                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                    break;
                case AnimationPlaybackMode.End:
                    // Jumps to the last index, e.g. 47 for a 48-frame set, and poses it.
                    Frame = _frameCount;
                    _animationDef.PlayFrameset(_modelRoot, Frame);

                    SetCollidersEnabledState(true);
                    CurrentPlaybackMode = AnimationPlaybackMode.None;
                    break;
            }
        }
    }
}
