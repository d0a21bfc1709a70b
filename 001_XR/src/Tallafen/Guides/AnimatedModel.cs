/*
 * Sets up a guide object for an animated model, either as new (kept at its CAD position or placed
 * in front of the camera) or from saved data, then polls for the animation controller made for it.
 * Setup runs first in both initialisers and sets the type, the active transform and the child
 * component references. Visibility goes through SetActiveState, which toggles renderers and
 * colliders, keeps the shared visible-models list in step and reworks scenery hiding. Scenery
 * hiding is static shared state: the first visible model that asks for it disables and records the
 * scenery renderers, and they are re-enabled only once no visible model asks.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tallafen.Guides.UI;
using UnityEngine;
using XR.Animation;
using XR.ProductionLayout;

namespace Tallafen.Guides
{
    /// <summary>
    /// A model placed in a guide with its animations. While it is visible on a step its
    /// animations can be played, and, when set for it, the layout scenery is hidden.
    /// </summary>
    public class AnimatedModel : GuidesObject
    {
        /// <summary>
        /// How long to wait for the model's animation controller to be created (milliseconds).
        /// </summary>
        private const int CONTROLLER_POLL_MS = 100;
        /// <summary>
        /// With 100 ms polls, this allows up to 100 searches before giving up.
        /// </summary>
        private const int CONTROLLER_TIMEOUT_MS = 10000;

        /// <summary>
        /// Renderers of the layout scenery switched off while an animated model hides the scenery.
        /// </summary>
        private static readonly List<Renderer> _hiddenSceneryRenderers = new List<Renderer>();

        public IAnimationController AnimExperienceManager { get; private set; }
        /// <summary>
        /// False when there is no data manager, so such a model never hides scenery.
        /// </summary>
        public bool HidesScenery => DataManager != null && DataManager.GetHideScenerySettingForAnimations(this);

        public async Task InitialiseAsNew(string modelName, int modelsIndex, bool cadPosition)
        {
            Setup();
            DataManager.CreateNewAnimatedModelData(this, modelsIndex);
            Name = modelName;
            Thumbnail = DataManager.GetSprite(this);

            if (cadPosition)
            {
                // At the CAD position the model stays where it is, and that position and rotation
                // are stored.
                DataManager.SaveCADPositionValues(this, ActiveTransform.position, ActiveTransform.eulerAngles);
            }
            else if (Camera.main != null)
            {
                // The distance grows with model size: bounds with a 3 m diagonal give 0.5 + 3 /
                // 1.5 = 2.5 m in front of the camera.
                float distance = 0.5f + Bounds.size.magnitude / 1.5f;
                ActiveTransform.position = Camera.main.transform.position + Camera.main.transform.forward * distance;
            }
            // Saved against the current step after placement, so the stored position is the final
            // one.
            SaveData(_stepTracker.CurrentStep);

            _stepTracker.StartMonitoring(this);
            SetActiveState(true);
            // Awaited last, so a caller that awaits this gets a model whose controller was either
            // found or given up on after about 10 seconds.
            await FindAnimationController();
        }

        public async Task InitialiseFromData(int modelsIndex, int animatedModelsIndex)
        {
            Setup();
            DataManager.PairWithData(this, modelsIndex, animatedModelsIndex);
            Name = DataManager.GetName(this);
            Thumbnail = DataManager.GetSprite(this);

            _stepTracker.StartMonitoring(this);
            // Loaded models start inactive, unlike new ones, which start active.
            SetActiveState(false);
            await FindAnimationController();
        }

        public void SetHideScenery(bool hide)
        {
            DataManager.SetHideScenerySettingForAnimations(this, hide);
            UpdateSceneryVisibility();
        }

        /// <summary>
        /// A visible animated model is listed with the models manager, so its animations are reset
        /// when a step loads.
        /// </summary>
        public override void SetActiveState(bool active)
        {
            IsCurrentlyActive = active;
            // In author mode with hidden objects shown, an inactive model is still drawn and
            // collidable. It is still not added to the visible models list, because that list
            // follows active alone.
            bool visible = active || (_guidesManager != null && _guidesManager.IsAuthorMode && GuidesSettings.Instance.HiddenObjectsVisible);
            foreach (var modelRenderer in GetComponentsInChildren<Renderer>(true))
            {
                modelRenderer.enabled = visible;
            }
            foreach (var modelCollider in GetComponentsInChildren<Collider>(true))
            {
                modelCollider.enabled = visible;
            }

            var visibleModels = GuideModelsManager.Instance != null ? GuideModelsManager.Instance.VisibleAnimationModels : null;
            if (visibleModels != null)
            {
                // The Contains check keeps the model from being listed twice when it is activated
                // repeatedly.
                if (active && !visibleModels.Contains(this))
                {
                    visibleModels.Add(this);
                }
                else if (!active)
                {
                    visibleModels.Remove(this);
                }
            }

            // Runs after the list update because scenery hiding reads that list.
            UpdateSceneryVisibility();
        }

        public override void Delete()
        {
            // Only a model whose controller was found is reported as deleted to the models
            // manager.
            if (AnimExperienceManager != null && GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.AnimationModelDeleted(this);
            }
            IsCurrentlyActive = false;
            if (GuideModelsManager.Instance != null)
            {
                GuideModelsManager.Instance.VisibleAnimationModels.Remove(this);
            }
            // The model leaves the list first, so if it was the last one hiding the scenery, the
            // scenery is shown again.
            UpdateSceneryVisibility();
            base.Delete();
        }

        private void Setup()
        {
            ObjectType = GuideObjectType.AnimatedModel;
            SetActiveTransform(transform);
            OriginalRotation = transform.rotation;
            CompInstance = GetComponentInChildren<ComponentInstance>(true);
            MeshNode = GetComponentInChildren<XR.Assembly.MeshNodeViewModel>(true);
            GetMaxTreeLevel(ActiveTransform);
        }

        /// <summary>
        /// The animation controller made for this model by the animation manager is the one whose
        /// model root lies under this object.
        /// </summary>
        private async Task FindAnimationController()
        {
            int waited = 0;
            // The this != null check ends the loop once the Unity object is destroyed, since the
            // method resumes after each await.
            while (AnimExperienceManager == null && waited < CONTROLLER_TIMEOUT_MS && this != null)
            {
                foreach (var controller in FindObjectsOfType<BaseAnimationController>(true))
                {
                    // A controller matches when its model root lies under this object's active
                    // transform, and the first match found is kept.
                    if (controller.ModelRoot != null && controller.ModelRoot.IsChildOf(ActiveTransform))
                    {
                        AnimExperienceManager = controller;
                        break;
                    }
                }
                if (AnimExperienceManager == null)
                {
                    await Task.Delay(CONTROLLER_POLL_MS);
                    waited += CONTROLLER_POLL_MS;
                }
            }

            if (AnimExperienceManager == null)
            {
                Debug.LogWarningFormat("No animations were found for the animated model {0}.", Name);
            }
        }

        /// <summary>
        /// Hides the layout scenery while any visible animated model asks for it, and shows it
        /// again once none does.
        /// </summary>
        private static void UpdateSceneryVisibility()
        {
            bool hide = false;
            if (GuideModelsManager.Instance != null)
            {
                foreach (var model in GuideModelsManager.Instance.VisibleAnimationModels)
                {
                    if (model is AnimatedModel animatedModel && animatedModel != null && animatedModel.HidesScenery)
                    {
                        hide = true;
                        break;
                    }
                }
            }

            // Renderers are gathered only when none are recorded, so repeated calls while hiding
            // do not collect them twice.
            if (hide && _hiddenSceneryRenderers.Count == 0)
            {
                var componentManager = BaseComponentManagerBase.Instance;
                // With no component manager or no child under it, nothing is hidden and the method
                // returns.
                if (componentManager == null || componentManager.transform.childCount == 0)
                {
                    return;
                }
                // Scenery is taken to be the renderers under the manager's first child.
                foreach (var sceneryRenderer in componentManager.transform.GetChild(0).GetComponentsInChildren<Renderer>())
                {
                    // Renderers already disabled and those under a guide object are skipped, so
                    // showing the scenery again re-enables only what was hidden here.
                    if (sceneryRenderer.enabled && sceneryRenderer.GetComponentInParent<GuidesObject>() == null)
                    {
                        sceneryRenderer.enabled = false;
                        _hiddenSceneryRenderers.Add(sceneryRenderer);
                    }
                }
            }
            else if (!hide && _hiddenSceneryRenderers.Count > 0)
            {
                foreach (var sceneryRenderer in _hiddenSceneryRenderers)
                {
                    // Renderers destroyed while hidden are skipped.
                    if (sceneryRenderer != null)
                    {
                        sceneryRenderer.enabled = true;
                    }
                }
                _hiddenSceneryRenderers.Clear();
            }
        }
    }
}
