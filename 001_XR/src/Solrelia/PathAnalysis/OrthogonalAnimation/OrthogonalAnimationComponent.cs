using System.Collections;
using System.Collections.Generic;
using Tallafen.Guides.Ghosts;
using Solrelia.Minimap;
using TS_Outlines;
using UnityEngine;
using XR.General;
using XR.ProductionLayout;
using XR.ProductStructure;
using XR.Utility;

namespace Solrelia.PathAnalysis.OrthogonalAnimation
{
    /// <summary>
    /// Allows the component to be animated forwards and backwards orthogonally along its predefined axis.
    /// Used for Animations, Sequences and Single Animations
    /// </summary>
    public class OrthogonalAnimationComponent : MonoBehaviour
    {
        
        public System.Action<float> OnTimeElapsedUpdated;

        /// <summary>
        /// Returns the associated CADModel
        /// </summary>
        public ComponentInstance LinkedComponent => _componentInstance;

        public Sprite LinkedComponentThumbnail => _componentInstance.CadFile.ImageSprite;

        public string LinkedComponentName => _componentInstance.CadFile.Name;
        /// <summary>
        /// Gets whether the movement is starting on the module course (from original position, have to animate towards new position)
        /// or starting off of the module course (start from end position, snapping back to the original position)
        /// </summary>
        public bool StartOnPathStart { get; private set; }


        /// <summary>
        /// These are exact Vector3 equality checks, and Unity's == allows a small tolerance. A
        /// position reached through Lerp may therefore still count as equal.
        /// </summary>
        public bool IsCurrentPositionStartPosition => transform.position == _startPosition;
        public bool IsCurrentPositionOriginalPosition => transform.position == _previousPosition;


        /// <summary>
        /// The coordinates in world space for the start of the animation.
        /// </summary>
        public Vector3 StartPosition => _startPosition;


        /// <summary>
        /// The coordinates in world space for the end of the animation.
        /// </summary>
        public Vector3 EndPosition => _endPosition;


        /// <summary>
        /// The time taken for the object to reach the end position through the animation, in seconds.
        /// </summary>
        public float TargetTime => _targetTime;


        /// <summary>
        /// If true, the animation will loop from start to end, then immediately return to the start and loop back to the end again.
        /// Else it will just finish after reaching the end position.
        /// </summary>
        public bool ShouldLoop { get; private set; }
        
        /// <summary>
        /// Whether the user has finished creating the animation component.
        /// Used to differentiate between a component where the animation is being setup (i.e. start/end position is being selected)
        /// and a component where the animation has been setup, but the user is editing the values. (i.e. The speed, loop state etc...)
        /// </summary>
        public bool FinishedSetup { get; private set; }
        
        /// <summary>
        /// Whether the controlled component has any controlled siblings to move along the same curve.
        /// </summary>
        public bool HasControlledGroupSiblings => _controlledGroupSiblings != null && _controlledGroupSiblings.Count > 0;
        /// <summary>
        /// Whether this controlled component is a sibling meaning this component is linked to a master parent.
        /// </summary>
        public bool IsSibling => _masterSibling != null;

        public List<OrthogonalAnimationComponent> GroupedSiblings => _controlledGroupSiblings;

        public OrthogonalAnimationComponent MasterSibling => _masterSibling;

        public bool IsBeingManipulated
        {
            get
            {
                // A sibling reports its master's state, since manipulation is tracked once for the
                // whole group.
                if(_masterSibling != null) return _masterSibling.IsBeingManipulated;
                return _isBeingManipulated;
            }
        }

        private OrthogonalAnimationManager _manager;

        private ComponentInstance _componentInstance;
        private OutlineExt _outlineEffect;

        private GhostVisuals _ghostVisuals;
        private Transform _ghostSpeedTransform;
        private LineRenderer _lineRenderer;
        
        private Vector3 _previousPosition;
        private Vector3 _startPosition;
        private Vector3 _endPosition;
        private Quaternion _animationRotation;

        private float _targetTime = 0.5f;

        private bool _moving;
        private bool _isBeingManipulated;
        private bool _showSpeedGhost;

        private float _timeElapsed;
        
        private List<OrthogonalAnimationComponent> _controlledGroupSiblings = new();
        private OrthogonalAnimationComponent _masterSibling;

        private EditComponentSavedValues _editValues;

        /// <summary>
        /// Used only when a live edit is made to the animation with the component having fully completed setup.
        /// This are used to reset the animation component back to the previously set values if the edit is subsequently cancelled.
        /// </summary>
        private struct EditComponentSavedValues
        {
            public Vector3 StartPosition;
            public Vector3 EndPosition;
            public float TargetTime;
        }
        
        /// <summary>
        /// Initialises the components animation
        /// </summary>
        public void Initialise(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, Transform speedGhost)
        {
            BaseInitialise(manager, linkedComponent, speedGhost);
            EstablishGroupSiblings();
        }

        private void BaseInitialise(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, Transform speedGhost)
        {
            _manager = manager;
            _componentInstance = linkedComponent;
            _outlineEffect = _componentInstance.MeshNodeVM.Outline;
            _previousPosition = transform.position;
            StartOnPathStart = true;
            ShouldLoop = true;
            FinishedSetup = false;
            BaseComponentManagerBase.Instance.ComponentInstanceIsTrackingStateChanged += OnComponentInstanceIsTrackingStateChanged;
            _editValues = new EditComponentSavedValues();
            _ghostSpeedTransform = speedGhost;
        }

        private void InitialiseAsSibling(OrthogonalAnimationManager manager, ComponentInstance linkedComponent, OrthogonalAnimationComponent masterSibling, Transform speedGhost)
        {
            BaseInitialise(manager, linkedComponent, speedGhost);
            _masterSibling = masterSibling;
        }
        

        /// <summary>
        /// Called just before destroying the object, this unregisters the event function.
        /// </summary>
        private void OnDestroy()
        {
            // Deregistering here keeps the manager from holding a destroyed component. Siblings
            // are only removed through this path when their master is destroyed.
            if(_manager.ActiveOrthogonalAnimations.Contains(this))
                _manager.ActiveOrthogonalAnimations.Remove(this);
            BaseComponentManagerBase.Instance.ComponentInstanceIsTrackingStateChanged -= OnComponentInstanceIsTrackingStateChanged;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    // Only the sibling components are destroyed, not their GameObjects. Each
                    // sibling's own OnDestroy then unsubscribes from tracking events and removes
                    // its ghost.
                    Destroy(sibling);
                }
            }
            _controlledGroupSiblings.Clear();
            if(_ghostVisuals != null) Destroy(_ghostVisuals.gameObject);
        }
        
        private IEnumerator Animate()
        {
            while (_moving)
            {
                // Progress is sampled before the time step, so the position drawn this frame lags
                // one frame behind _timeElapsed. With _targetTime 2 and a 0.5 s frame, the first
                // frame draws t = 0 and the next draws t = 0.25.
                Vector3 nextPosition = Vector3.Lerp(_startPosition, _endPosition, (_timeElapsed / _targetTime));
                _timeElapsed = _timeElapsed + Time.deltaTime;
                transform.position = nextPosition;
                // Once _timeElapsed passes _targetTime, looping resets it to zero and snaps back
                // to the start in the same frame. Without looping, _moving is cleared and the
                // while loop exits after this frame's transform and slider updates.
                if (_timeElapsed > _targetTime && ShouldLoop)
                {
                    _timeElapsed = 0.0f;
                    transform.position = _startPosition;
                }
                else if (_timeElapsed > _targetTime && !ShouldLoop)
                {
                    _moving = false;
                }
                _componentInstance.UpdateTransform();
                // Only the master asks for a minimap refresh, so a group of N parts gives one
                // refresh per frame rather than N.
                if(!IsSibling) MinimapManager.Instance.UpdateMapRenderAfterFrames(1);
                UpdateSlider();
                yield return null;
            }
        }

        private IEnumerator ShowSpeedGhost()
        {
            while (_showSpeedGhost)
            {
                // Mirrors Animate but moves only the speed ghost and always loops, so the chosen
                // speed can be previewed while the real part stays at its start.
                Vector3 nextPosition = Vector3.Lerp(_startPosition, _endPosition, (_timeElapsed / _targetTime));
                _timeElapsed = _timeElapsed + Time.deltaTime;
                _ghostSpeedTransform.position = nextPosition;
                if (_timeElapsed > _targetTime)
                {
                    _timeElapsed = 0.0f;
                    _ghostSpeedTransform.position = _startPosition;
                }
                yield return null;
            }
        }

        /// <summary>
        /// Event function that is triggered when tracking of the assigned component is updated
        /// </summary>
        public void OnComponentInstanceIsTrackingStateChanged(ComponentInstance component, bool isTracking)
        {
            if(component == _componentInstance)
            {
                if (IsSibling)
                {
                    // A sibling passes tracking changes up to its master, so moving any part of a
                    // group pauses and notifies the whole group from the master down.
                    _masterSibling.SetIsBeingManipulated(isTracking);
                }
                else
                {
                    SetIsBeingManipulated(isTracking);
                }
            }
            
        }

        /// <summary>
        /// Called when the component is removed from tracking or is re-establishing alignment.
        /// With an animation, while the component is being moved/aligned the object will stop moving.
        /// </summary>
        public void SetIsBeingManipulated(bool isBeingManipulated)
        {
            _isBeingManipulated = isBeingManipulated;
            // The manager is notified whether tracking starts or stops. Playback is only stopped
            // when tracking starts, and it is not resumed when tracking ends.
            ComponentMoved();
            if (_isBeingManipulated)
            {
                _moving = false;
            }

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetIsBeingManipulated(isBeingManipulated);
                }
            }
        }

        public void SetComponentSelected(bool selected)
        {
            if (selected)
            {
                _outlineEffect.OutlineColor = Color.cyan;
                _outlineEffect.OutlineWidth = 5.0f;
                ActiveOutlineEffects.Add(_componentInstance.MeshNodeVM);
            }
            else
            {
                ActiveOutlineEffects.Remove(_componentInstance.MeshNodeVM);
            }
            
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetComponentSelected(selected);
                }
            }
        }


        /// <summary>
        /// Starts the orthogonal generation process by recording this position as the origin position.
        /// </summary>
        public void StartAnimationSetup()
        {
            _previousPosition = transform.position;
            _startPosition = transform.position;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.StartAnimationSetup();
                }
            }
        }
        
        /// <summary>
        /// Sets the component's start position to its current location.
        /// </summary>
        public void SetStartPosition()
        {
            _startPosition = transform.position;
            _animationRotation = transform.rotation;
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetStartPosition();
                }
            }

             // The ghost is created after the siblings have set their own starts, so each ghost
             // copies its part at the chosen start pose. CreateGhostClone does nothing if a ghost
             // already exists.
             CreateGhostClone();
        }
        
        /// <summary>
        /// Sets the end position for the animation to its current location.
        /// </summary>
        public void SetEndPosition()
        {
            _endPosition = transform.position;
            // The speed is set only after _endPosition is stored, because SetSpeed needs both ends
            // to measure the distance. SetSpeed also recurses into the siblings, and at that point
            // their end positions have not yet been updated by the loop below.
            SetSpeed(0.5f);
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetEndPosition();
                }
            }

            // The ghost that was made at the start pose is moved to the end, and the real part is
            // then sent back to the start.
            _ghostVisuals.transform.position = _endPosition;
            
            ResetPositionEndSelectMode();
            
            // Calling this again adds a second LineRenderer without removing the first.
            // DestroySpeedGhost is what clears it.
            _lineRenderer = gameObject.AddComponent<LineRenderer>();
            _lineRenderer.startWidth = 0.01f;
            _lineRenderer.endWidth = 0.01f;
            _lineRenderer.material = BaseGlobalMaterialsManager.Instance.GhostCloneMat;
            _lineRenderer.SetPositions(new Vector3[] {_startPosition, _endPosition});
            _ghostSpeedTransform.gameObject.SetActive(true);
            _showSpeedGhost = true;
            StartCoroutine(ShowSpeedGhost());
        }

        /// <summary>
        /// Sets the speed by which the component will animate from the start position to the end position.
        /// This defaults to 0.5.
        /// 
        /// It is advised this is called after SetStartPosition and SetEndPosition has been called so that the distance
        /// for the animation can be calculated.
        /// </summary>
        public void SetSpeed(float translateSpeed)
        {
            float distance = Vector3.Distance(_startPosition, _endPosition);
            // The speed is turned into a duration, and every timeline uses that duration. A 1.5 m
            // path at 0.5 gives _targetTime = 3 s. When start and end coincide, the distance is 0
            // and _targetTime becomes 0, so later _timeElapsed / _targetTime divisions give NaN or
            // infinity.
            _targetTime = distance / translateSpeed;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    // Siblings get the same speed, not the same duration. Each sibling measures
                    // its own start and end, so a sibling with a longer path takes longer to
                    // finish.
                    sibling.SetSpeed(translateSpeed);
                }
            }
        }
        
        /// <summary>
        /// Sets whether the animation starts on path start (from original position, have to animate towards new position)
        /// or starts off of the module course (start from end position, snapping back to the original position).
        /// </summary>
        public void SetOnPathStart(bool startOnPath)
        {
            StartOnPathStart = startOnPath;
            
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetOnPathStart(startOnPath);
                }
            }
        }

        /// <summary>
        /// Called when the user has finished setting up the orthogonal animation.
        /// Stores the current values for cancelled edits, removes the setup ghosts and flags the animation setup to be finished.
        /// </summary>
        public void FinishSetup()
        {
            // These snapshots are what ResetToPreviousValues restores if a later edit is
            // cancelled. Before FinishSetup runs they hold default zeros.
            _editValues.StartPosition = _startPosition;
            _editValues.EndPosition = _endPosition;
            _editValues.TargetTime = _targetTime;
            
            DestroyGhostClone();
            // DestroySpeedGhost also sets _timeElapsed back to zero, so playback after setup
            // starts from the beginning.
            DestroySpeedGhost();
            FinishedSetup = true;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.FinishSetup();
                }
            }
        }

        /// <summary>
        /// Only stored values are restored; the transform is not moved and the speed-ghost line is
        /// not redrawn. The caller has to reposition the part if needed.
        /// </summary>
        public void ResetToPreviousValues()
        {
            _startPosition = _editValues.StartPosition;
            _endPosition = _editValues.EndPosition;
            _targetTime = _editValues.TargetTime;
            
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.ResetToPreviousValues();
                }
            }
        }
        
        /// <summary>
        /// Resets the position of the component to its orignal state pre dragging animation selection mode.
        /// </summary>
        public void ResetPositionStartSelectMode()
        {
            // _previousPosition is where the part stood when setup began. This undoes any drag
            // made while the start was being chosen.
            transform.position = _previousPosition;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.ResetPositionStartSelectMode();
                }
            }
            
            _componentInstance.UpdateTransform();
            ComponentMoved();
        }
        
        /// <summary>
        /// Resets the position of the component to its starting position of the animation.
        /// </summary>
        public void ResetPositionEndSelectMode()
        {
            transform.position = _startPosition;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.ResetPositionEndSelectMode();
                }
            }
            
            _componentInstance.UpdateTransform();
            ComponentMoved();
        }


        /// <summary>
        /// What to do when the orthogonal animation is called to play.
        /// </summary>
        public void PlayAnimation()
        {
            // Both guards stop a second coroutine from starting on an object that is already
            // moving or being held. _isBeingManipulated is read directly here, so a sibling checks
            // its own flag, which its master keeps in step through SetIsBeingManipulated.
            if (!_moving && !_isBeingManipulated)
            {
                _moving = true;
                // The part is set back to the rotation captured in SetStartPosition. This means a
                // rotation made while placing it does not carry into playback.
                transform.rotation = _animationRotation;
                StartCoroutine(Animate());
            }

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.PlayAnimation();
                }
            }
        }
        
        /// <summary>
        /// What to do when the orthogonal animation is called to pause.
        /// </summary>
        public void PauseAnimation()
        {
            _moving = false;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.PauseAnimation();
                }
            }
        }


        /// <summary>
        /// What to do when the orthogonal animation is moved to the start of the animation.
        /// </summary>
        public void SkipToStart()
        {
            _moving = false;
            transform.position = _startPosition;
            _timeElapsed = 0.0f;
             if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SkipToStart();
                }
            }
             
            _componentInstance.UpdateTransform();
            MinimapManager.Instance.UpdateMapRender();
            OnTimeElapsedUpdated?.Invoke(0);
        }
        
        /// <summary>
        /// What to do when the orthogonal animation is moved to the end of the animation.
        /// </summary>
        public void SkipToEnd()
        {
            _moving = false;
            transform.position = _endPosition;
            _timeElapsed = _targetTime;
            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SkipToEnd();
                }
            }
            _componentInstance.UpdateTransform();
            MinimapManager.Instance.UpdateMapRender();
            OnTimeElapsedUpdated?.Invoke(1);
        }

        /// <summary>
        /// What to do when the orthogonal animation is moved to a point along the animation, defined by the value.
        /// </summary>
        public void SkipToSpecifiedValue(float value)
        {
            _moving = false;
            // value is the fraction along the path, with 0 at the start and 1 at the end. With
            // _targetTime 4 and value 0.25, _timeElapsed becomes 1 and the part sits a quarter of
            // the way along. Vector3.Lerp clamps, so a value outside 0..1 still leaves the part on
            // the segment.
            _timeElapsed = _targetTime * value;
            // Unlike SkipToStart and SkipToEnd, this does not raise OnTimeElapsedUpdated. The
            // caller is expected to already hold the slider value it passed in.
            transform.position = Vector3.Lerp(_startPosition, _endPosition, (_timeElapsed / _targetTime));
            _componentInstance.UpdateTransform();
            MinimapManager.Instance.UpdateMapRender();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SkipToSpecifiedValue(value);
                }
            }
        }

        /// <summary>
        /// Whether the animation should loop and continuously play. Defaults to true.
        /// </summary>
        public void SetLooping(bool shouldLoop)
        {
            ShouldLoop = shouldLoop;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.SetLooping(shouldLoop);
                }
            }
        }
        
        /// <summary>
        /// Attaches the visual ghosts of the start and end animation positions on this component.
        /// </summary>
        public void CreateGhosts()
        {
            CreateGhostClone();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.CreateGhostClone();
                }
            }
        }
        
        /// <summary>
        /// Destroys the visual ghosts of the start and end animation positions on this component.
        /// </summary>
        public void DestroyGhosts()
        {
            DestroyGhostClone();

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.DestroyGhostClone();
                }
            }
        }

        public void CreateGhostClone()
        {
            if (_ghostVisuals == null)
            {
                GameObject ghostClone = ObjectDuplicator.DuplicateObject(gameObject, true, BaseGlobalMaterialsManager.Instance.GhostCloneMat);
                ghostClone.transform.parent = transform.parent;
                // The layer goes on the clone's hierarchy but skips the clone's bounding box, so
                // the ghost renders like a CAD model without picking up the box's layer.
                ghostClone.SetLayerRecursively((LayerMask)LayerMask.NameToLayer("CADModel"), new List<Transform>() { _componentInstance.BoundingBox.transform });
                ghostClone.name = $"Orthogonal Animation GHOST: ({gameObject.name})";
        
                // The clone is copied from a part that may be outlined, so the outlines are
                // stripped to keep the ghost from looking selected.
                ActiveOutlineEffects.KillOutlinesOnObject(ghostClone.transform);
                    
                _ghostVisuals = ghostClone.AddComponent<GhostVisuals>();
                _ghostVisuals.Initialise(transform, _ghostVisuals.transform, false);
                // With its colliders off, the ghost cannot be grabbed or block interaction with
                // the real part.
                _ghostVisuals.SetAllCollidersActiveState(false);
                _ghostVisuals.EnableVisuals(transform, _ghostVisuals.transform);
            }
        }

        public void DestroyGhostClone()
        {
            if (_ghostVisuals != null)
            {
                _ghostVisuals.DisableVisuals();
                Destroy(_ghostVisuals.gameObject);
                _ghostVisuals = null;
            }
        }

        public void DestroySpeedGhost()
        {
            // This is guarded because _ghostVisuals may already have been destroyed by
            // DestroyGhostClone, which FinishSetup calls first.
            if (_ghostVisuals != null) _ghostVisuals.transform.position = _startPosition;
            _showSpeedGhost = false;
            _ghostSpeedTransform.gameObject.SetActive(false);
            _timeElapsed = 0.0f;
            
            Destroy(_lineRenderer);
            _lineRenderer = null;

            if (HasControlledGroupSiblings)
            {
                foreach (OrthogonalAnimationComponent sibling in _controlledGroupSiblings)
                {
                    sibling.DestroySpeedGhost();
                }
            }
        }
        
        
        /// <summary>
        /// Updates the onscreen animation slider to indicate to the user the possible animation path for the orthogonally selected component.
        /// </summary>
        public void UpdateSlider()
        {
            // This reports a fraction from 0 to 1 for the slider. With 1.5 s elapsed of 3 s, it
            // reports 0.5. Because the time step runs after sampling in Animate, the value can
            // briefly go above 1 before the wrap.
            OnTimeElapsedUpdated?.Invoke(_timeElapsed / TargetTime);
        }
        
        /// <summary>
        /// Used to track the components' that are considered siblings and will be controlled by this animation logic.
        /// </summary>
        private void EstablishGroupSiblings()
        {
            // A fresh list is built on every call. Calling it again would add more sibling
            // components on the group members rather than reuse the existing ones.
            _controlledGroupSiblings = new List<OrthogonalAnimationComponent>();
            List<ComponentInstance> groupedInstances = new List<ComponentInstance>();
            GroupedComponent thisComponentInstance = GetComponent<GroupedComponent>();
            if (thisComponentInstance != null)
            {
                foreach (GroupedComponent groups in GroupingManager.Instance.GetGroupedCollection(thisComponentInstance.GroupedIndex))
                {
                    // The owning object is skipped so the master never becomes its own sibling.
                    if(groups.gameObject != gameObject) groupedInstances.Add(groups.ComponentInstance);
                }
            }

            
            
            foreach (ComponentInstance instance in groupedInstances)
            {
                OrthogonalAnimationComponent siblingAnimationComponent = instance.gameObject.AddComponent<OrthogonalAnimationComponent>();
                // Each sibling gets its own copy of the speed ghost so the ghosts can move
                // independently along different paths.
                Transform instantiatedSpeedGhost = Instantiate(_ghostSpeedTransform);
                // InitialiseAsSibling does not call EstablishGroupSiblings, so siblings never
                // create nested groups.
                siblingAnimationComponent.InitialiseAsSibling(_manager, instance, this, instantiatedSpeedGhost);
                _controlledGroupSiblings.Add(siblingAnimationComponent);
            }
        }
        
        private void ComponentMoved()
        {
            _manager.NotifyComponentMoved(this);
        }
        
    }
}
