/*
 * Loads, lists, saves and applies named sets of component swaps and part materials. Saved
 * configurations are fetched in the background from the model's swap-configuration experiences,
 * which a coroutine polls each frame before adding them to both the local list and the panel.
 * Saving snapshots the current swaps and changed materials, then zips and uploads them on a
 * BackgroundWorker; only a successful upload lists the configuration and sends its XML to the
 * session. Applying one resets every part, requests each matching alternative, applies part
 * materials at once, and applies alternative materials only after each alternative is showing.
 * _isSaving allows one save at a time, and _panelLinked makes the panel link happen once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.ProductionLayout;
using XR.SwapMaterial;
using XR.Utility;

namespace Solrelia.SwapComponent
{
    /// <summary>
    /// Keeps the saved swap configurations of the model: reads them from the model's
    /// "SwapConfiguration" experiences, lists them on the configuration panel, saves the current
    /// swaps (and the materials changed on parts) as a new configuration, and applies a chosen
    /// configuration or the default (original) one.
    /// </summary>
    public class SwapComponentConfigurationManager : MonoBehaviour
    {
        /// <summary>
        /// The zip entry name used both when saving (ZipUtilities.SaveToZipBytes) and when reading
        /// (ZipUtilities.GetZipFile), so the two stay in step only while both use this constant.
        /// </summary>
        private const string CONFIGURATION_XML_FILENAME = "configuration.xml";

        /// <summary>
        /// How long material changes of a configuration wait for its alternative models to load.
        /// </summary>
        private const float ALTERNATIVE_LOAD_TIMEOUT = 60f;

        /// <summary>
        /// Used without a null check when loading, resetting and saving, so it must be assigned for
        /// those calls.
        /// </summary>
        [SerializeField]
        private SwapComponentManager _swapComponentManager = null;

        /// <summary>
        /// Optional: every use is guarded, so without it configurations are still kept in
        /// _configurations.
        /// </summary>
        [SerializeField]
        private SwapComponentConfigurationPanel _swapComponentConfigurationPanel = null;

        /// <summary>
        /// Only ever appended to, with no duplicate check, so receiving the same configuration
        /// twice lists it twice.
        /// </summary>
        private readonly List<SwapComponentConfiguration> _configurations = new List<SwapComponentConfiguration>();
        private bool _panelLinked;
        /// <summary>
        /// Set inside MonitorBackgroundSave before its first yield, so it is already true when
        /// SaveConfiguration returns, and a second call in the same frame is ignored.
        /// </summary>
        private bool _isSaving;

        public IReadOnlyList<SwapComponentConfiguration> Configurations => _configurations;

        /// <summary>
        /// Reads the swap configurations saved with the current model and lists them on the panel.
        /// Called once the layout has loaded.
        /// </summary>
        public void ProcessSwapConfigurations()
        {
            // Linked before any early return, so the panel knows this manager even when the model
            // has no configurations.
            LinkPanel();

            CADFile baseCADFile = ApplicationManager.Instance.CurrentBaseCADFile;
            // Without a base model or experiences, nothing is loaded and nothing is logged.
            if (baseCADFile == null || baseCADFile.Experiences == null) return;

            var configurationExperiences = new List<Experience>();
            foreach (var experience in baseCADFile.Experiences)
            {
                if (experience.ExperienceType == EExperienceType.SwapConfiguration)
                {
                    configurationExperiences.Add(experience);
                }
            }

            if (configurationExperiences.Count == 0) return;

            // The loader collects the parsed configurations; the coroutine waits for the wrapping
            // ExperienceFileLoaded to finish before reading them from the loader.
            var loader = new LoadSwapConfigurationFile();
            var fileLoader = new ExperienceFileLoaded(loader);
            fileLoader.LoadInBackground(baseCADFile.Id, configurationExperiences);
            StartCoroutine(MonitorConfigurationsLoad(fileLoader, loader));
        }

        /// <summary>
        /// Adds a configuration that the host saved and sent over the session.
        /// </summary>
        public void ProcessNetworkedConfigurationXML(string configurationXMLString)
        {
            LinkPanel();

            SwapComponentConfiguration configuration;
            try
            {
                var serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                using (var reader = new StringReader(configurationXMLString))
                {
                    // Any failure, including malformed XML or a null string (StringReader throws
                    // on null), is caught, logged, and adds nothing.
                    configuration = (SwapComponentConfiguration)serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("[SwapComponent] Received configuration could not be read: " + ex.Message);
                return;
            }

            AddConfigurations(new List<SwapComponentConfiguration> { configuration });
        }

        /// <summary>
        /// Saves the current swaps and part materials under the given name, as a new configuration
        /// experience of the model, and sends it to the other users.
        /// </summary>
        public void SaveConfiguration(string configurationName)
        {
            // A save requested while another is uploading is dropped without a message.
            if (_isSaving) return;

            // The snapshot is taken now, so swaps made during the upload do not change what is
            // saved.
            var configuration = CreateConfigurationFromCurrentState(configurationName);
            StartCoroutine(MonitorBackgroundSave(configuration));
        }

        /// <summary>
        /// Returns every part to its original model and material, then swaps in the configuration's
        /// alternatives and applies its materials.
        /// </summary>
        public void LoadConfiguration(SwapComponentConfiguration configuration)
        {
            if (configuration == null) return;

            // Resetting first means parts the configuration does not mention end up on their
            // original model and material.
            _swapComponentManager.ResetToOriginalConfiguration();

            var componentManager = BaseComponentManagerBase.Instance;
            var swapped = new List<SwappedComponentInstance>();

            if (configuration.SwappedComponents != null && configuration.SwappedComponents.SwappedComponentsInstances != null)
            {
                foreach (var swappedInstance in configuration.SwappedComponents.SwappedComponentsInstances)
                {
                    // A part is swapped only if its instance ID exists here and its CAD file's
                    // Guid, in ToString's lowercase hyphenated form, equals the saved string
                    // exactly.
                    ComponentInstance component = componentManager.GetComponentForInstance(swappedInstance.OriginalInstanceID);
                    if (component == null || component.CadFile == null || component.CadFile.Id.ToString() != swappedInstance.OriginalCADFileGuid)
                    {
                        Debug.LogWarning("[SwapComponent] Configuration part " + swappedInstance.OriginalInstanceID + " is not in this layout");
                        continue;
                    }

                    // An unreadable alternative GUID skips this part without a log entry.
                    if (!Guid.TryParse(swappedInstance.AlternativeCADFileGuid, out Guid alternativeGuid))
                    {
                        continue;
                    }

                    CADFile alternativeModel = BaseLibraryManager.Instance.GetCADFileFromGUID(alternativeGuid);
                    if (alternativeModel == null)
                    {
                        Debug.LogWarning("[SwapComponent] Alternative model " + swappedInstance.AlternativeCADFileGuid + " is not available");
                        continue;
                    }

                    // Only instances accepted up to here are passed on to wait for their
                    // alternative's materials.
                    _swapComponentManager.AlternativeModelSwapSelected(component, alternativeModel, true, out _);
                    swapped.Add(swappedInstance);
                }
            }

            // Materials of parts that are not swapped alternatives are applied straight away,
            // after the reset above.
            ApplyMaterials(configuration.SwappedMaterialConfiguration);
            if (swapped.Count > 0)
            {
                StartCoroutine(ApplyAlternativeMaterialsWhenLoaded(swapped));
            }
        }

        /// <summary>
        /// Returns every part to its original model and material.
        /// </summary>
        public void LoadDefaultConfiguration()
        {
            _swapComponentManager.ResetToOriginalConfiguration();
        }

        private void LinkPanel()
        {
            if (!_panelLinked && _swapComponentConfigurationPanel != null)
            {
                _swapComponentConfigurationPanel.SetSwapConfigurationManager(this);
                _panelLinked = true;
            }
        }

        private void AddConfigurations(List<SwapComponentConfiguration> configurations)
        {
            _configurations.AddRange(configurations);
            if (_swapComponentConfigurationPanel != null)
            {
                _swapComponentConfigurationPanel.AddConfigurations(configurations);
            }
        }

        private IEnumerator MonitorConfigurationsLoad(ExperienceFileLoaded fileLoader, LoadSwapConfigurationFile loader)
        {
            // Polled once a frame with no timeout; the coroutine ends only when the loader reports
            // completion.
            while (!fileLoader.IsComplete)
            {
                yield return null;
            }

            // A cancelled load adds nothing, not even configurations read before the cancel.
            if (fileLoader.WasCancelled) yield break;

            if (fileLoader.IsError)
            {
                Debug.LogError("[SwapComponent] Swap configurations could not be loaded: " + fileLoader.Error);
            }

            // Configurations read before an error are still listed.
            if (loader.Configurations.Count > 0)
            {
                AddConfigurations(loader.Configurations);
            }
        }

        private SwapComponentConfiguration CreateConfigurationFromCurrentState(string configurationName)
        {
            // Each returned entry gets its SwappedMaterialConfiguration set below, so the snapshot
            // carries its own alternative's materials.
            var swappedInstances = _swapComponentManager.GetCurrentModelConfiguration();
            // The outer key is an instance ID and each inner entry maps a renderer to its part
            // name; with no material manager, no materials are saved.
            var changedRenderers = BaseSwapMaterialManager.Instance != null
                ? BaseSwapMaterialManager.Instance.GetChangedRenderersDictionary()
                : new Dictionary<int, Dictionary<Renderer, string>>();

            var alternativeInstanceIDs = new HashSet<int>();
            foreach (var swappedInstance in swappedInstances)
            {
                alternativeInstanceIDs.Add(swappedInstance.AlternativeInstanceID);
                // An alternative with no changed renderers gets an empty list rather than null.
                // For example, if IDs 5 (an alternative) and 12 (an original part) both have
                // changes, 5's go here and 12's go to otherMaterials.
                swappedInstance.SwappedMaterialConfiguration = changedRenderers.TryGetValue(swappedInstance.AlternativeInstanceID, out var alternativeRenderers)
                    ? CreateMaterialConfiguration(alternativeRenderers)
                    : new SwapMaterialConfiguration { SwappedMaterials = new List<SwappedMaterial>() };
            }

            var otherMaterials = new SwapMaterialConfiguration { SwappedMaterials = new List<SwappedMaterial>() };
            // Changes on instances that are not current alternatives are merged into one
            // configuration-level list, which LoadConfiguration applies immediately.
            foreach (var entry in changedRenderers)
            {
                if (!alternativeInstanceIDs.Contains(entry.Key))
                {
                    otherMaterials.SwappedMaterials.AddRange(CreateMaterialConfiguration(entry.Value).SwappedMaterials);
                }
            }

            return new SwapComponentConfiguration
            {
                ConfigurationName = configurationName,
                SwappedComponents = new SwappedComponents { SwappedComponentsInstances = swappedInstances },
                SwappedMaterialConfiguration = otherMaterials
            };
        }

        private static SwapMaterialConfiguration CreateMaterialConfiguration(Dictionary<Renderer, string> renderers)
        {
            var configuration = new SwapMaterialConfiguration { SwappedMaterials = new List<SwappedMaterial>() };
            foreach (var entry in renderers)
            {
                // Skips renderers that Unity reports as destroyed, renderers without a shared
                // material, and entries without a part name, since none of these could be applied
                // again.
                if (entry.Key == null || entry.Key.sharedMaterial == null || string.IsNullOrEmpty(entry.Value)) continue;

                configuration.SwappedMaterials.Add(new SwappedMaterial
                {
                    PartName = entry.Value,
                    MaterialString = entry.Key.sharedMaterial.ToDataString()
                });
            }
            return configuration;
        }

        private static void ApplyMaterials(SwapMaterialConfiguration materialConfiguration)
        {
            var materialManager = BaseSwapMaterialManager.Instance;
            if (materialManager == null || materialConfiguration == null || materialConfiguration.SwappedMaterials == null) return;

            foreach (var swappedMaterial in materialConfiguration.SwappedMaterials)
            {
                // Each material is tried on its own, so one that cannot be interpreted or applied
                // is logged and the rest still apply.
                try
                {
                    materialManager.ChangeMaterial(swappedMaterial.PartName, materialManager.InterpretMaterial(swappedMaterial.MaterialString));
                }
                catch (Exception ex)
                {
                    Debug.LogWarning("[SwapComponent] Material of " + swappedMaterial.PartName + " could not be applied: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Alternative models load in the background, so their materials are applied once each part
        /// shows the alternative the configuration names (or the wait runs out).
        /// </summary>
        private IEnumerator ApplyAlternativeMaterialsWhenLoaded(List<SwappedComponentInstance> swappedInstances)
        {
            var componentManager = BaseComponentManagerBase.Instance;
            var pending = new List<SwappedComponentInstance>(swappedInstances);
            float waited = 0f;

            // Ends when every part has its materials or about 60 seconds of scaled time have
            // passed; since Time.deltaTime is scaled, the wait does not advance while
            // Time.timeScale is 0.
            while (pending.Count > 0 && waited < ALTERNATIVE_LOAD_TIMEOUT)
            {
                // Walks backwards so RemoveAt does not shift the entries not yet checked.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var component = componentManager.GetComponentForInstance(pending[i].OriginalInstanceID);
                    var current = component != null && component.OriginalComponentModel != null
                        ? component.OriginalComponentModel.CurrentAlternativeComponentModel
                        : null;

                    // Matched by the alternative's CAD file Guid string. If the part is switched
                    // to a different alternative meanwhile, the entry stays pending until the
                    // timeout.
                    if (current != null && current.AlternativeModelCADFile != null && current.AlternativeModelCADFile.Id.ToString() == pending[i].AlternativeCADFileGuid)
                    {
                        ApplyMaterials(pending[i].SwappedMaterialConfiguration);
                        pending.RemoveAt(i);
                    }
                }

                // The check runs before the first yield, so alternatives already showing get their
                // materials in the same frame.
                yield return null;
                waited += Time.deltaTime;
            }

            foreach (var swappedInstance in pending)
            {
                Debug.LogWarning("[SwapComponent] Alternative of part " + swappedInstance.OriginalInstanceID + " did not load; its materials are not applied");
            }
        }

        private IEnumerator MonitorBackgroundSave(SwapComponentConfiguration configuration)
        {
            _isSaving = true;
            // The XML, model ID and configuration are prepared on the main thread and captured by
            // the worker lambda.
            string xmlString = SerializeConfiguration(configuration);
            Guid modelId = AssemblyManager.Instance.Id;
            string result = null;

            var worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += (sender, e) =>
            {
                var file = ZipUtilities.SaveToZipBytes(configuration, CONFIGURATION_XML_FILENAME);
                // Zip data that is null or 10 bytes or fewer counts as a failure, and no upload is
                // attempted.
                if (file == null || file.Length <= 10)
                {
                    e.Result = "Error: Failed to create configuration data.";
                    return;
                }

                var task = System.Threading.Tasks.Task.Run(() => WebClientManager.Instance.ExportConfigurationExperienceAsync(modelId, file));
                // Blocks the worker thread until the upload finishes. The result is the experience
                // name on success, or the service's error text otherwise.
                var saveResult = task.Result;
                e.Result = string.IsNullOrEmpty(saveResult.error) ? saveResult.experienceName : saveResult.error;
            };
            // Exceptions thrown in DoWork, including those rethrown by task.Result, arrive as
            // e.Error and become an Error-prefixed result.
            worker.RunWorkerCompleted += (sender, e) => { result = e.Error != null ? "Error: " + e.Error.Message : e.Result as string; };
            worker.RunWorkerAsync();

            // Result is assigned only in the completion handler, so this waits for the handler as
            // well as for the worker.
            yield return new WaitWhile(() => worker.IsBusy || result == null);

            // Cleared before the result is checked, so a failed save still allows a new one.
            _isSaving = false;

            // Only an empty result or text starting with Error counts as failure; any other text,
            // including a service error phrased otherwise, goes on as success.
            if (string.IsNullOrEmpty(result) || result.StartsWith("Error"))
            {
                Debug.LogError("[SwapComponent] Saving the configuration failed: " + result);
                yield break;
            }

            // Listed and sent to the other users only after the upload succeeded, using the XML
            // serialized before the upload.
            AddConfigurations(new List<SwapComponentConfiguration> { configuration });
            _swapComponentManager.NetworkSwapComponentConfigurationSave(xmlString);
        }

        private static string SerializeConfiguration(SwapComponentConfiguration configuration)
        {
            var serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, configuration);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Reads one SwapComponentConfiguration from each configuration experience zip.
        /// </summary>
        private class LoadSwapConfigurationFile : IExperienceFileLoader
        {
            /// <summary>
            /// Accumulates across calls. Configurations parsed before a failing zip stay here, and
            /// MonitorConfigurationsLoad still lists them.
            /// </summary>
            public List<SwapComponentConfiguration> Configurations { get; } = new List<SwapComponentConfiguration>();

            public bool LoadFromZip(string zipFile, out string error)
            {
                return LoadFromZips(new List<string> { zipFile }, out error);
            }

            public bool LoadFromZips(List<string> zipFiles, out string error)
            {
                error = string.Empty;
                try
                {
                    var serializer = new XmlSerializer(typeof(SwapComponentConfiguration));
                    foreach (var zipFile in zipFiles)
                    {
                        // Reads the configuration entry of each zip; the first zip that is missing
                        // or unreadable stops the loop and returns the error text.
                        using (Stream entryStream = ZipUtilities.GetZipFile(zipFile, CONFIGURATION_XML_FILENAME))
                        {
                            Configurations.Add((SwapComponentConfiguration)serializer.Deserialize(entryStream));
                        }
                    }
                }
                catch (Exception ex)
                {
                    error = "Failed to process the swap configuration data:\n" + ex.Message;
                    return false;
                }

                return true;
            }
        }
    }
}
