/*
 * Keeps one AnimationPreviewRow per animation controller under a shared parent and offers actions
 * that apply to every tracked controller at once. Controllers register and unregister through the
 * IAnimationUI methods. The bulk actions walk the dictionary keys and call each controller's view
 * model, which broadcasts on its own when its user is presenter. Subclasses decide what selecting
 * a row does.
 */
using UnityEngine;

namespace XR.Animation
{
    public abstract class BaseAnimationOverview : MonoBehaviour, IAnimationUI
    {
        [Header("Animations Overview Panel")]
        [SerializeField]
        AnimationPreviewRow _animationPreviewRowPrefab;
        [SerializeField]
        Transform _animationPreviewRowParent;
        [SerializeField]
        GameObject _controlAllButtonsContainer;

        protected AnimationManager _animationManager;

        protected readonly System.Collections.Generic.Dictionary<IAnimationController, AnimationPreviewRow> _instantiatedPreviewRows = new System.Collections.Generic.Dictionary<IAnimationController, AnimationPreviewRow>();

        public abstract void AnimationRowSelected(IAnimationController animation);

        public virtual void Initialise(AnimationManager animManager)
        {
            _animationManager = animManager;

            // Destroys every child already under the row parent, while the dictionary itself is
            // left as it is. Unity defers Destroy to the end of the frame, so the loop over the
            // children stays valid.
            ClearAnimationPreviewRows();
        }

        public virtual bool AddAnimationExperienceManager(IAnimationController animExp)
        {
            // A second registration of the same controller logs an error and returns false,
            // keeping the existing row.
            if (_instantiatedPreviewRows.ContainsKey(animExp))
            {
                Debug.LogError("AnimationInterfacePanel already has a preview row for animExp = " + animExp.AnimationName);
                return false;
            }

            AnimationPreviewRow previewRow = Instantiate(_animationPreviewRowPrefab, _animationPreviewRowParent).GetComponent<AnimationPreviewRow>();
            previewRow.OnInstantiate(animExp);
            _instantiatedPreviewRows.Add(animExp, previewRow);

            return true;
        }
        /// <summary>
        /// Returns whether any rows remain, also when the controller had no row.
        /// </summary>
        public virtual bool RemoveAnimationExperienceManager(IAnimationController animExp)
        {
            if (_instantiatedPreviewRows.ContainsKey(animExp))
            {
                Destroy(_instantiatedPreviewRows[animExp].gameObject);
                _instantiatedPreviewRows.Remove(animExp);
            }
            else
            {
                Debug.LogError("AnimationInterfacePanel has no preview row for animExp = " + animExp.AnimationName);
            }

            return _instantiatedPreviewRows.Count > 0;
        }

        public AnimationPreviewRow GetPreviewRowForAnimExp(IAnimationController animExp)
        {
            if (_instantiatedPreviewRows.ContainsKey(animExp))
            {
                return _instantiatedPreviewRows[animExp];
            }

            // Null when the controller was never registered or has already been removed.
            return null;
        }

        protected void InControlStatusChangedHandler(bool inControl)
        {
            // The control-all container is visible only while this user is in control.
            _controlAllButtonsContainer.SetActive(inControl);
        }

        void ClearAnimationPreviewRows()
        {
            foreach (Transform row in _animationPreviewRowParent)
            {
                Destroy(row.gameObject);
            }
        }

        public void PauseAll()
        {
            foreach (IAnimationController animExp in _instantiatedPreviewRows.Keys)
            {
                animExp.AnimationVM.Pause();
            }
        }

        /// <summary>
        /// Each view model ignores Play when it is already playing or sits at its last frame with
        /// looping off, so some controllers may stay still.
        /// </summary>
        public void OnPlayAllButtonPressed()
        {
            foreach (IAnimationController animExp in _instantiatedPreviewRows.Keys)
            {
                animExp.AnimationVM.Play();
            }
        }

        public void OnPauseAllButtonPressed()
        {
            PauseAll();
        }

        public void OnSetAllToBeginningButtonPressed()
        {
            SetAllToBeginning();
        }

        /// <summary>
        /// Each view model only sets the Beginning mode here; the jump to frame 0 happens on its
        /// next playback tick.
        /// </summary>
        public void SetAllToBeginning()
        {
            foreach (IAnimationController animExp in _instantiatedPreviewRows.Keys)
            {
                animExp.AnimationVM.Beginning();
            }
        }
    }
}
