/*
 * Sizes and aims child particle-system beams from this object's distance to its grandparent, and
 * resizes them when the grandparent's world x-scale changes. Update polls that scale and starts
 * SetBeams, which disables the component while it works, holding off Update and StartBeams.
 * Re-enabling reruns OnEnable, which replays the beams after 0.1 seconds and records the new
 * scale.
 */
using System.Collections;
using UnityEngine;

namespace XR.SnapshotSequence
{
    public class AvatarEyeBeamBehaviour : MonoBehaviour
    {
        private bool _isSettingBeamLength;
        private ParticleSystem[] _beams = new ParticleSystem[0];
        private Transform _container;
        private float _parentScale;
        private float _previousScale;

        public void RecalculateBeams()
        {
            // StartCoroutine cannot run on an inactive object, and the flag keeps two resizes from
            // overlapping.
            if (gameObject.activeInHierarchy && !_isSettingBeamLength)
            {
                StartCoroutine(SetBeams());
            }
        }

        public void StartBeams()
        {
            // False while SetBeams runs, so a delayed call that lands mid-resize plays nothing.
            if (enabled)
            {
                for (int i = 0; i < _beams.Length; ++i)
                {
                    _beams[i].Play();
                }
            }
        }

        public void StopBeams()
        {
            // stop active particle systems
            for (int i = 0; i < _beams.Length; ++i)
            {
                _beams[i].Stop();
            }
        }

        private IEnumerator SetBeams()
        {
            _isSettingBeamLength = true;
            try
            {
                // Disabling pauses Update and StartBeams; the coroutine itself keeps running.
                enabled = false;

                StopBeams();
                yield return null;

                // Example: 1.5 units away with a parent scale of 2 gives 1.5 + 0.4 + 0.2 = 2.1, so
                // lifetime and duration both become 21.
                float distance = (transform.position - _container.position).magnitude +
                                 0.4f +
                                 0.1f * _parentScale;

                for (int i = 0; i < _beams.Length; ++i)
                {
                    _beams[i].Clear();
                    // hack: since the beam setup scale is 10, values are adjusted accordingly
                    ParticleSystem.MainModule main = _beams[i].main;
                    main.startLifetime = distance * 10;
                    main.duration = distance * 10;

                    // confine the angle of the object to point towards the ground.
                    float rotX = Mathf.Sin(-_beams[i].transform.localPosition.x / distance) * Mathf.Rad2Deg;
                    // The yaw comes from Sin(-x / distance) converted to degrees. A beam at local
                    // x 0.21 with distance 2.1 gets Sin(-0.1) × 57.3 ≈ -5.7°.
                    _beams[i].transform.localRotation = Quaternion.Euler(0, rotX, 0);
                }

                yield return null;

                enabled = true;
            }
            finally
            {
                _isSettingBeamLength = false;
            }
        }

        //---------------------------------------
        // MonoBehaviour methods
        private void Awake()
        {
            _beams = new ParticleSystem[transform.childCount];
            for (int i = 0; i < _beams.Length; ++i)
            {
                _beams[i] = transform.GetChild(i).GetComponent<ParticleSystem>();
            }

            _container = transform.parent.parent;
        }

        private void Start()
        {
            _parentScale = _container.lossyScale.x;
        }

        private void OnEnable()
        {
            Invoke("StartBeams", 0.1f);
            // On the first enable OnEnable runs before Start, so _parentScale is still 0 here. The
            // first Update therefore sees a change and sizes the beams.
            _previousScale = _parentScale;
        }

        private void Update()
        {
            // if the avatar scale has changed, recalculate the beams.
            if (!_isSettingBeamLength)
            {
                _parentScale = _container.lossyScale.x;
                if (_previousScale != _parentScale)
                {
                    _previousScale = _parentScale;
                    StartCoroutine(SetBeams());
                }
            }
        }
    }
}
