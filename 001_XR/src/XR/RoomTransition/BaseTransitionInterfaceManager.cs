/*
 * Holds the inner and outer radii shown in the transition UI and keeps inner no larger than outer.
 * While transitioning is on, it forwards the radii to the linked TransitionManager. When
 * transitioning is off, both spheres get 5000 instead, and the user values are kept for
 * re-enabling. Derived classes supply the linked manager, the slider range and the slider
 * positions, and they set the static Instance.
 */
using Solrelia.InteractionMenu;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace XR.RoomTransition
{
    public abstract class BaseTransitionInterfaceManager : MonoBehaviour
    {
        [SerializeField]
        protected TMP_Text _innerRadiusText;
        [SerializeField]
        protected TMP_Text _outerRadiusText;

        /// <summary>
        /// This is the slider ceiling in metres; SetInnerOuterLimits only raises it, and
        /// ResetInnerOuterLimits returns it to 20.
        /// </summary>
        protected float _currentOuterLimit = 20.0f;

        protected float _innerSphereRadius;
        protected float _outerSphereRadius;

        private bool _transitioningActive = true;

        public static TransitionInterfaceManager Instance { get; protected set; }

        public bool TransitioningActive
        {
            get
            {
                return _transitioningActive;
            }
        }

        protected abstract TransitionManager TransitionManager { get; }

        /// <summary>
        /// Resets the radii to 10 and 20 m on every link, so a newly linked manager starts from the
        /// defaults rather than from earlier slider values.
        /// </summary>
        public void SetLinkedTransitionManager()
        {
            _innerSphereRadius = 10;
            _outerSphereRadius = 20;
            UpdateSliders();

            if (TransitionManager != null)
            {
                if (_transitioningActive)
                {
                    TransitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
                }
                else
                {
                    TransitionManager.UpdateSpheres(5000.0f, 5000.0f);
                }
            }
        }

        public virtual void OnTransitioningModeToggleValueChanged(bool isOn)
        {
            _transitioningActive = isOn;
            if (isOn)
            {
                //Regenerate the inner/outer sphere parameters if QuadTreeManager already exists
                if (TransitionManager != null)
                {
                    TransitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
                }
            }
            else
            {
                if (TransitionManager != null)
                {
                    TransitionManager.UpdateSpheres(5000.0f, 5000.0f);
                }
            }
        }

        public virtual void OnTransitionModeChangedOverride(bool isOn)
        {
        }

        /// <summary>
        /// Expects the derived class to have stored the new inner radius already. Pushing inner
        /// past outer drags outer up with it, so inner 25 with outer 20 leaves both at 25.
        /// </summary>
        protected void OnInnerRadiusSliderValueChanged()
        {
            if (_innerSphereRadius > _outerSphereRadius)
            {
                _outerSphereRadius = _innerSphereRadius;
            }

            UpdateTextLabels();

            //Inner sphere size has adjusted update sphere container
            if (TransitionManager != null && _transitioningActive)
            {
                TransitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        /// <summary>
        /// Mirrors the inner case: an outer of 8 under an inner of 10 pulls inner down to 8.
        /// </summary>
        protected void OnOuterRadiusSliderValueChanged()
        {
            if (_outerSphereRadius < _innerSphereRadius)
            {
                _innerSphereRadius = _outerSphereRadius;
            }

            UpdateTextLabels();

            //Outer sphere size has adjusted update sphere container
            if (TransitionManager != null && _transitioningActive)
            {
                TransitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        /// <summary>
        /// Raise-only: from 20, a request for 50 widens the sliders to 50, and a later request for
        /// 20 changes nothing.
        /// </summary>
        public void SetInnerOuterLimits(float newOuterLimit)
        {
            if (_currentOuterLimit < newOuterLimit)
            {
                _currentOuterLimit = newOuterLimit;
                ChangeSliderLimit(newOuterLimit);
            }
        }

        public virtual void ResetInnerOuterLimits()
        {
            _innerSphereRadius = 10;
            _outerSphereRadius = 20;
            _currentOuterLimit = 20;
            UpdateSliders();

            if (TransitionManager != null && _transitioningActive)
            {
                TransitionManager.UpdateSpheres(_innerSphereRadius, _outerSphereRadius);
            }
        }

        protected abstract void ChangeSliderLimit(float newOuterLimit);

        protected virtual void UpdateSliders()
        {
            UpdateTextLabels();
        }

        /// <summary>
        /// Both text fields must be assigned; for example, 12.34 reads "Inner: 12.3m".
        /// </summary>
        private void UpdateTextLabels()
        {
            _innerRadiusText.text = "Inner: " + RadiusToString(_innerSphereRadius) + "m";
            _outerRadiusText.text = "Outer: " + RadiusToString(_outerSphereRadius) + "m";
        }

        private string RadiusToString(float value)
        {
            return value.ToString("F1"); // "F1" specifies one digit after the decimal point
        }
    }
}
