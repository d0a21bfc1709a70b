/*
 * Connects one loaded model to its AnimationViewModel and the animation UI, and loads the model's
 * animation data. Initialise links the view model back to this controller and registers it with
 * the manager's UI panel. LoadAnimationExperiences then starts a background load whose progress a
 * coroutine polls before it hands the resulting definitions to the view model. Subclasses decide
 * how progress and errors are shown.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using XR.External;

namespace XR.Animation
{
    public abstract class BaseAnimationController : MonoBehaviour, IAnimationController
    {
        [SerializeField]
        AnimationViewModel _animationViewModel;

        IAnimationManager _animationManager;
        IAnimationUI _animationUI;
        protected AnimationPreviewRow _linkedPreviewRow;

        LoadAnimationFile _animationLoader;

        Transform _modelRoot;
        CADFile _cadFile;

        int _instanceId;

        abstract protected void ShowProgressMessage(string message);
        abstract protected void SetProgressValue(float value);
        abstract protected void ShowErrorMessage(string title, string message);

        public string AnimationName { get { return name; } }
        public Transform ModelRoot { get { return _modelRoot; } }
        public string ModelDisplayName { get { return _cadFile.Name; } }
        public AnimationViewModel AnimationVM { get { return _animationViewModel; } }
        /// <summary>
        /// AnimationViewModel invokes these delegates through its linked controller whenever the
        /// matching state changes.
        /// </summary>
        public System.Action AnimationFrameChanged { get; set; }
        public System.Action<AnimationPlaybackMode> AnimationPlaybackModeChanged { get; set; }
        public System.Action<int> AnimationFramesetChanged { get; set; }
        public System.Action<bool> AnimationPlaybackReadyStateChanged { get; set; }
        public System.Action<bool> AnimationLoopEnabledChanged { get; set; }

        public void Initialise(IAnimationManager animationManager)
        {
            // Must come before any playback, since the view model reaches its notification
            // delegates through this link.
            _animationViewModel.SetLinkedAnimationExperience(this);

            _animationManager = animationManager;
            _animationUI = _animationManager.InterfacePanel;
            // Registering creates the preview row, so it must happen before the row is looked up;
            // otherwise the lookup returns null.
            _animationUI.AddAnimationExperienceManager(this);
            _linkedPreviewRow = _animationUI.GetPreviewRowForAnimExp(this);
        }

        public void DestroyExperience()
        {
            // Lets the view model broadcast removal, for a presenter only, before the UI row and
            // this GameObject are destroyed.
            _animationViewModel.RemoveAnimation();

            _animationUI.RemoveAnimationExperienceManager(this);
            Destroy(gameObject);
        }

        //Load animation model (animation Model created from ExperienceFileLoaded, we dont need the avatar)
        public virtual void LoadAnimationExperiences(int instanceId, Transform modelTransform, CADFile modelFile, List<Experience> experiences)
        {
            _cadFile = modelFile;
            _instanceId = instanceId;
            _modelRoot = modelTransform;

            // This loader fills AnimationDefinitions, which MonitorLoad reads once the wrapping
            // ExperienceFileLoaded reports completion.
            _animationLoader = new LoadAnimationFile();
            ExperienceFileLoaded animationFileLoader = new ExperienceFileLoaded(_animationLoader);
            animationFileLoader.LoadInBackground(modelFile.Id, experiences);

            StartCoroutine(MonitorLoad(animationFileLoader));
        }

        IEnumerator MonitorLoad(ExperienceFileLoaded loader)
        {
            ShowProgressMessage("Processing Animation...");

            // Checks once per rendered frame and updates the progress value after each wait.
            while (!loader.IsComplete)
            {
                yield return null;
                SetProgressValue(loader.Progress);
            }

            try
            {
                if (!loader.WasCancelled)
                {
                    if (loader.IsError)
                    {
                        ShowErrorMessage("Animation Load Error", loader.Error);
                        // yield break still runs the finally block, so progress ends at 1 after an
                        // error and after a cancellation as well.
                        yield break;
                    }

                    _animationViewModel.ShowAnimationView(_instanceId, _animationLoader.AnimationDefinitions, _modelRoot, _cadFile.UnitScale);
                }
            }
            finally
            {
                SetProgressValue(1.0f);
            }
        }
    }
}
