/*
 * Drives one ghost by wiring up the line and material handlers on the same GameObject and running
 * a timing coroutine. That coroutine's StartPulse flag tells GhostLineHandler's MovePoint when to
 * send a trail along the curve. Initialise stores the start and end transforms and prepares both
 * handlers. EnableVisuals restarts the timing and line coroutines and sets VisualsEnabled, which
 * GhostMatHandler checks before pulsing colors and MovePoint checks to keep looping.
 * DisableVisuals clears that flag, stops both coroutines and pauses the trails.
 */
using UnityEngine;
using System.Collections;

namespace Tallafen.Guides.Ghosts
{
    [RequireComponent(typeof(GhostLineHandler))]
    [RequireComponent(typeof(GhostMatHandler))]
    public class GhostVisuals : MonoBehaviour
    {
        [SerializeField] private Transform _startTransform;
        [SerializeField] private Transform _endTransform;
        
        public bool StartPulse { get; private set; }
        public bool VisualsEnabled { get; private set; }

        /// <summary>
        /// Returns the center of the MeshRenderer's world bounds if there is one, else the
        /// transform position; before Initialise _renderer is null, so the transform position is
        /// used.
        /// </summary>
        public Vector3 GhostPosition
        {
            get
            {
                if (_renderer != null)
                    return _renderer.bounds.center;
                else
                    return transform.position;
            }
        }
        
        private const float _timeBetweenPulses = 1f;
        private Coroutine _timeRoutine;
        private Coroutine _lineRoutine;
        private Coroutine _matRoutine;

        private GhostLineHandler _lineHandler;
        private GhostMatHandler _matHandler;

        private bool _collidersAcquired;
        private Collider[] _allColliders;
        
        MeshRenderer _renderer;
        float SinTime;

        
        public void Initialise(Transform startTransform, Transform endTransform, bool useGhostGlowPulse)
        {
            VisualsEnabled = false;
            
            _startTransform = startTransform;
            _endTransform = endTransform;
            
            _lineHandler = GetComponent<GhostLineHandler>();
            _lineHandler.Initialise(this, _startTransform, _endTransform);
            
            _matHandler = GetComponent<GhostMatHandler>();
            _matHandler.Initialise(this, useGhostGlowPulse);
            
            _renderer = gameObject.GetComponent<MeshRenderer>();
            
            EnsureCollidersAcquired();
        }
        
        
        /// <summary>
        /// Collects colliders, including inactive ones, only once, so colliders added later are not
        /// picked up.
        /// </summary>
        private void EnsureCollidersAcquired()
        {
            if (_collidersAcquired)
                return;
            
            _allColliders = GetComponentsInChildren<Collider>(true);
            _collidersAcquired = true;
        }
        
        
        public void EnableVisuals(Transform startTransform, Transform endTransform)
        {
            // Stopping first keeps two line coroutines from running at the same time.
            if (VisualsEnabled)
            {
                DisableVisuals();
            }
            
            // If the new start position is different than the old start position, we have to reinitialise the line handler to get new points.
            if (_startTransform != startTransform || _endTransform != endTransform) 
            {
                // A changed start or end rebuilds the line points.
                _lineHandler.Initialise(this, startTransform, endTransform);
                _startTransform = startTransform;
                _endTransform = endTransform;
            }
            
            EnsureSineTimeCoroutineIsRunning();
            EnableLine();

            VisualsEnabled = true;
        }

        /// <summary>
        /// Always stops and then restarts, so the pulse timing starts again from zero.
        /// </summary>
        public void EnsureSineTimeCoroutineIsRunning()
        {
            StopSineTimeCoroutine();
            _timeRoutine = StartCoroutine(CalculateSineTime());
        }
        
        
        private void StopSineTimeCoroutine()
        {
            if (_timeRoutine != null)
            {
                StopCoroutine(_timeRoutine);
            }
            _timeRoutine = null;
        }
        

        public void EnableLine()
        {
            // The coroutine is started on the line handler, so it has to be stopped on that same
            // component, as DisableLine does.
            _lineRoutine = _lineHandler.StartRoutine();
        }
        
        
        public void DisableVisuals()
        {
            VisualsEnabled = false;
            StopSineTimeCoroutine();

            DisableLine();
        }
        

        public void DisableLine()
        {
            if (_lineRoutine != null)
            {
                _lineHandler.StopCoroutine(_lineRoutine);
            }
            
            _lineHandler.PauseTrail();
        }
        

        public void SetAllCollidersActiveState(bool collidersActive)
        {
            // Collects the colliders first if needed, so this also works before Initialise.
            EnsureCollidersAcquired();
            foreach (Collider col in _allColliders)
            {
                col.enabled = collidersActive;
            }
        }

        /// <summary>
        /// Restarts the timing whenever the component is re-enabled, because CalculateSineTime
        /// exits once enabled is false.
        /// </summary>
        public void OnEnable()
        {
            EnsureSineTimeCoroutineIsRunning();
        }

        IEnumerator CalculateSineTime()
        {
            var elapsedTime = 0f;
            var hit1 = false;
            var hit2 = false;
            var hit3 = false;
            var restart = false;

            do
            {
                // StartPulse is true for only one frame per cycle: it is set here, the coroutine
                // yields, and the rest of the pass clears it again.
                if (elapsedTime == 0f)
                {
                    StartPulse = true;
                    restart = false;
                    yield return null;
                }

                elapsedTime += Time.deltaTime;
                // sin² rises from 0 to 1 at about 1.571 s and falls back to 0 at about 3.142 s.
                SinTime = Mathf.Sin(elapsedTime) * Mathf.Sin(elapsedTime);

                // Each check passes when SinTime is above its target minus 0.0001. So hit1 sets
                // near 0.785 s, hit2 needs SinTime above 0.9999 near the peak, and hit3 sets on
                // that same frame because SinTime is then still above 0.5.
                if (!hit1 && .5f - SinTime < .0001f)
                    hit1 = true; //Pause time
                if (hit1 && !hit2 && 1f - SinTime < .0001f)
                    hit2 = true; //Resume time
                if (hit2 && !hit3 && .5f - SinTime < .0001f)
                    hit3 = true; //Pause time
                // Near 3.142 s the cycle resets and waits one second, so a full cycle lasts about
                // 4.1 s before StartPulse is raised again.
                if (hit3 && !restart && SinTime < .0001f)
                {
                    restart = true;
                    hit1 = false;
                    hit2 = false;
                    hit3 = false;

                    elapsedTime = 0f;
                    SinTime = 0f;
                    yield return new WaitForSeconds(_timeBetweenPulses);
                }

                StartPulse = false;
                yield return null;
            } while (this.enabled);
            
            // Reached once the component is disabled. It clears the routine handle so OnEnable can
            // start a fresh one.
            SinTime = 0f;
            _timeRoutine = null;
        }
    }
}
