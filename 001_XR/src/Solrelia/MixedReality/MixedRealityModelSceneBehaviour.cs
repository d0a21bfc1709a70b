/*
 * Scene-specific mixed reality handling that also switches the world view model and the grid
 * scenery between normal and mixed reality modes, on top of the camera and render-settings changes
 * done by the base behaviour.
 */
namespace Solrelia.MixedReality
{
    public class MixedRealityModelSceneBehaviour : MixedRealitySceneBehaviour
    {
        [UnityEngine.Header("Scene Specific Components")]
        [UnityEngine.SerializeField] private GridSceneryBehaviour _gridSceneryBehaviour = null;
        [UnityEngine.SerializeField] private WorldSceneViewModel _worldSceneViewModel = null;

        /// <summary>
        /// The scene components are told before base runs, so they are notified even when the base
        /// state guard skips its own work.
        /// </summary>
        public override void OnMixedRealityModeChanged(bool isOn)
        {
            _worldSceneViewModel.OnMixedRealityModeChanged(isOn);
            _gridSceneryBehaviour.OnMixedRealityModeChanged(isOn);

            base.OnMixedRealityModeChanged(isOn);
        }

        protected override void Awake()
        {
            base.Awake();
            if (_mixedRealityManager.IsUsingMixedReality)
            {
                OnMixedRealityModeChanged(_mixedRealityManager.IsUsingMixedReality);
            }
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
        }
    }
}
