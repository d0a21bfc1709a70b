/*
 * Loads CAD models and reports progress through the application's progress indicator, then adds a
 * handler for the loaded model's LOD groups. LoadManagerResult holds the outcome of one load:
 * either an error message or the container, centred root, scale, diameter and assembly. Start must
 * run before any load, because it gets the indicator and starts the model load factory with the
 * graphics settings' materials and render options.
 */
using Tallafen.Guides;
using Solrelia.GraphicsSettings;
using Solrelia.InteractionMenu;
using UnityEngine;
using UnityEngine.Rendering;
using XR.External;
using XR.General;
using XR.UI;
using XR.ModelLoad;
using XR.Utility;

namespace XR.CADLoad
{
    /// <summary>
    /// Holds the data structure for a successful load of a file.
    /// </summary>
    public readonly struct LoadManagerResult
    {
        public readonly Transform ModelContainer;
        public readonly Transform CentredRoot;
        public readonly float UnitScale;
        public readonly float Diameter;
        public readonly Assembly.CADAssembly Assembly;

        public readonly bool IsError;
        public readonly string Error;

        /// <summary>
        /// Error result: IsError is set and every model field is null or zero, so callers should
        /// check IsError before using them.
        /// </summary>
        public LoadManagerResult(string error)
        {
            IsError = true;
            Error = error;

            ModelContainer = null;
            CentredRoot = null;
            UnitScale = 0;
            Diameter = 0;
            Assembly = null;
        }

        /// <summary>
        /// Success result: Error is an empty string and IsError is false.
        /// </summary>
        public LoadManagerResult(Transform container, Transform root, float scale, float diameter, Assembly.CADAssembly assembly)
        {
            IsError = false;
            Error = string.Empty;

            ModelContainer = container;
            CentredRoot = root;
            UnitScale = scale;
            Diameter = diameter;
            Assembly = assembly;
        }
    }

    /// <summary>
    /// Loads CAD files and reports the loading progress through the application's progress indicator.
    /// </summary>
    public class LoadManager : BaseLoadManager
    {
        private int _progressId = -1;

        private IProgressIndicator _progressIndicator;

        #region Overridden Methods
        protected override void ShowProgressMessage()
        {
            // No loading message is shown while a GuidesManager instance exists.
            if (GuidesManager.Instance != null) return;

            // With no stage set the message is "Loading..."; otherwise "..." is added after the
            // stage name.
            string message = string.IsNullOrEmpty(_stage) ? "Loading..." : _stage + "...";

            // An unchanged message is not shown again, so repeated calls during one stage leave
            // the indicator alone.
            if (_progressIndicator.Message == message) return;

            // Loading can be cancelled only when there is no MultiUserManager; otherwise no cancel
            // callback is passed.
            _progressIndicator.ShowProgress(message, MultiUserManager.Instance == null ? CancelLoad : null, true);
        }

        protected override void SetProgress(float progress)
        {
            _progressIndicator.SetProgress(progress, true);
        }

        /// <summary>
        /// Handles any settings updates required once they have been updated
        /// </summary>
        protected override void RefreshSettings()
        {
            // Gets the indicator again, since the application manager may have replaced it after a
            // settings change.
            _progressIndicator = ApplicationManager.Instance.ProgressIndicator;
        }

        /// <summary>
        /// Adds a LOD handler to the loaded model for all of its LOD groups
        /// </summary>
        protected override void ModelLoadFinished(Transform modelRoot)
        {
            LODGroupsHandler lodHandler = modelRoot.gameObject.AddComponent<LODGroupsHandler>();
            // Passing true includes LOD groups on inactive objects, so the handler covers the
            // whole model.
            LODGroup[] lodGroup = modelRoot.GetComponentsInChildren<LODGroup>(true);
            lodHandler.SetLODGroups(ref lodGroup);
        }
        #endregion
        #region Unity Methods
        /// <summary>
        /// Establishes required variables and initialises the model load factory
        /// </summary>
        private void Start()
        {
            _pointCloudListener = MenuRowMiscellaneous.Instance.SetPointCloudScalingAvailability;

            _progressIndicator = ApplicationManager.Instance.ProgressIndicator;

            ModelMaterials materialSettings = GraphicsSettingsManager.Instance.ModelMaterials;

            // Order-independent transparency is turned off; the transparent material is used
            // instead.
            bool useOitTransparency = false;

            // Shadows are cast and received, and probes use blend light probes and simple
            // reflection probes for every model the factory creates.
            ModelLoadFactory.Instance.Initialise(materialSettings.OpaqueMaterial, materialSettings.TransparentMaterial, materialSettings.PointCloudMaterial, _pointCloudListener, _hiddenLayer, _taskLimit, useOitTransparency, ShadowCastingMode.On, bReceiveShadows: true, LightProbeUsage.BlendProbes,
                ReflectionProbeUsage.Simple);
        }
        #endregion
    }
}
