/*
 * Groups the renderers whose materials were changed by shared material and turns each group into a
 * MaterialChange holding colour, metallic, smoothness and the instance and part names it was
 * applied to. The resulting definition is added at once as a new list entry, then serialized to
 * XML, zipped in memory as materialconfiguration.xml and uploaded against the manager's model ID.
 * ProcessConfigurations creates entries for definitions supplied by the caller. Entry components
 * and their GameObjects live in two parallel lists that every add and ClearConfigurations keep in
 * step, and ApplyConfiguration addresses entries by position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;
using TMPro;
using Ionic.Zip;
using XR.Assembly;
using XR.External;
using XR.Utility;

namespace XR.SwapMaterial
{
    public class CustomConfigurationBehaviour : MonoBehaviour
    {
        [SerializeField]
        private SwapMaterialManager _swapMaterialManager;
        [SerializeField]
        private TMP_InputField _saveConfigurationName;
        [SerializeField]
        private Transform _configurationEntriesPanel;
        [SerializeField]
        private GameObject _customConfigurationEntryPrefab;
        [SerializeField]
        private GameObject _saveOption;

        /// <summary>
        /// Entry components in creation order; ApplyConfiguration(index) reads this list by
        /// position.
        /// </summary>
        private readonly List<CustomMaterialConfigurationEntry> _customMaterialConfigurations = new List<CustomMaterialConfigurationEntry>();
        /// <summary>
        /// The entry GameObjects themselves, kept so ClearConfigurations can destroy them; every
        /// Add here is paired with an Add to the component list.
        /// </summary>
        private readonly List<GameObject> _customMaterialConfigurationEntries = new List<GameObject>();

        [Obsolete]
        public void SaveConfiguration()
        {
            List<Renderer> changedRenderers = _swapMaterialManager.GetChangedRenderers();

            Dictionary<Material, List<Renderer>> changedReferences = new Dictionary<Material, List<Renderer>>();

            // Renderers sharing one material end up in one group, so the saved file has one
            // MaterialChange per distinct material, e.g. four wheels painted with the same
            // material give one change with four locations.
            foreach (Renderer renderer in changedRenderers)
            {
                // Grouping is by Material reference, not name: two different materials both named
                // Red form two separate groups.
                Material mat = renderer.sharedMaterial;

                if (!changedReferences.ContainsKey(mat))
                {
                    changedReferences.Add(mat, new List<Renderer>());
                }
                changedReferences[mat].Add(renderer);
            }

            string configurationName = _saveConfigurationName.text;

            Debug.LogErrorFormat("Saving Configuration {0} - {1} Registered Changes",configurationName,changedReferences.Count);

            // SaveMaterialConfiguration is async void, so the caller cannot await the upload or
            // catch its exceptions.
            SaveMaterialConfiguration(configurationName, changedReferences);
        }

        public void ApplyConfiguration(int index)
        {
            // index must be a current position in _customMaterialConfigurations; List indexing
            // throws ArgumentOutOfRangeException otherwise, for example after ClearConfigurations
            // has emptied it.
            _customMaterialConfigurations[index].ApplyConfiguration();
        }

        /// <summary>
        /// Each entry is given its position i in the input list as its index, which equals its
        /// position in _customMaterialConfigurations only when that list starts empty, as it does
        /// right after ClearConfigurations.
        /// </summary>
        public void ProcessConfigurations(List<MaterialConfigurationDefinition> materialConfigurationDefinitions)
        {
            for (int i = 0; i < materialConfigurationDefinitions.Count; i++)
            {
                // Passing false positions the copy relative to the panel instead of keeping the
                // prefab's world transform.
                GameObject go = Instantiate(_customConfigurationEntryPrefab, _configurationEntriesPanel, false);
                _customMaterialConfigurationEntries.Add(go);

                // The prefab must carry a CustomMaterialConfigurationEntry on its root, or
                // GetComponent returns null and the next line throws.
                CustomMaterialConfigurationEntry entry = go.GetComponent<CustomMaterialConfigurationEntry>();
                entry.PopulateConfigurationEntry(materialConfigurationDefinitions[i], _swapMaterialManager, i);
                _customMaterialConfigurations.Add(entry);
            }
        }

        public void SetSaveStatus(bool savePossible)
        {
            _saveOption.SetActive(savePossible);
        }

        public void ClearConfigurations()
        {
            _customMaterialConfigurations.Clear();
            for (int i = 0; i < _customMaterialConfigurationEntries.Count; i++)
            {
                // Destroy is deferred until the end of the current frame, so the objects disappear
                // after this call returns, not during it.
                Destroy(_customMaterialConfigurationEntries[i]);
            }
            _customMaterialConfigurationEntries.Clear();
        }

        [Obsolete]
        private async void SaveMaterialConfiguration(string configurationName, Dictionary<Material, List<Renderer>> changedReferences)
        {
            MaterialConfigurationDefinition customMaterialConfiguration = new MaterialConfigurationDefinition() { ConfigurationDefinition = new ConfigurationDefinition() };
            
            // Copies the keys into a list so each material can be addressed by the same index as
            // its slot in entries.
            List<Material> materialList = new List<Material>(changedReferences.Keys);

            MaterialChange[] entries = new MaterialChange[materialList.Count];

            for (int i = 0; i < materialList.Count; i++)
            {
                // Colour comes from Material.color and metallic from _Metallic; smoothness uses
                // whichever property name SmoothnessProperty gives for this material.
                entries[i] = new MaterialChange()
                {
                    Name = materialList[i].name,
                    MaterialColour = materialList[i].color,
                    Metallic = materialList[i].GetFloat("_Metallic"),
                    Smoothness = materialList[i].GetFloat(materialList[i].SmoothnessProperty())
                };


                // get the applied locations
                List<Renderer> appliedLocations = changedReferences[materialList[i]];
                // Each change gets its own wrapper so its locations serialize as repeated
                // AppliedLocation elements under AppliedLocations.
                entries[i].materialAppliedLocations = new MaterialAppliedLocations();
                MaterialAppliedLocation[] appliedLocationEntries = new MaterialAppliedLocation[appliedLocations.Count];
                for (int j = 0; j < appliedLocations.Count; j++)
                {
                    // Each renderer needs a MeshNodeViewModel on itself or an ancestor for
                    // InstanceName; ApplyConfiguration later joins InstanceName and PartName into
                    // the id it passes to ChangeMaterial.
                    appliedLocationEntries[j] = new MaterialAppliedLocation()
                    {
                        InstanceName = appliedLocations[j].GetComponentInParent<MeshNodeViewModel>().InstanceName,
                        PartName = appliedLocations[j].name
                    };
                }

                entries[i].materialAppliedLocations.materialAppliedLocations = appliedLocationEntries;
            }

            customMaterialConfiguration.ConfigurationDefinition.materialChanges = entries;
            customMaterialConfiguration.ConfigurationDefinition.ConfigurationName = configurationName;

            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            // The entry is created and listed before the archive is built or uploaded, so it shows
            // even if zipping or upload fails; its index is the list count just before its own
            // Add, which is its position in the list.
            GameObject go = Instantiate(_customConfigurationEntryPrefab, _configurationEntriesPanel, false);
            _customMaterialConfigurationEntries.Add(go);

            CustomMaterialConfigurationEntry entry = go.GetComponent<CustomMaterialConfigurationEntry>();
            entry.PopulateConfigurationEntry(customMaterialConfiguration, _swapMaterialManager, _customMaterialConfigurations.Count);
            _customMaterialConfigurations.Add(entry);

            // Serialization and zipping run synchronously here, unlike the Task.Run in
            // SaveMaterialConfigurationAsync.
            byte[] zipData = SaveToZipBytes(customMaterialConfiguration);

            // If the bytes are less than 10, there's no info stored so we don't want to save it
            if (zipData != null && zipData.Length > 10)
            {
                // The upload is awaited so the calling thread is not held while it completes.
                await XR.External.WebClientManager.Instance.UploadMaterialConfigurationAsync(_swapMaterialManager.GetModelID, zipData);
            }
        }

        /// <summary>
        /// Awaitable form of the save: the caller can await completion and observe exceptions from
        /// zipping or upload.
        /// </summary>
        private async Task SaveMaterialConfigurationAsync(string configurationName, Dictionary<Material, List<Renderer>> changedReferences)
        {
            MaterialConfigurationDefinition customMaterialConfiguration = new MaterialConfigurationDefinition() { ConfigurationDefinition = new ConfigurationDefinition() };

            List<Material> materialList = new List<Material>(changedReferences.Keys);

            MaterialChange[] entries = new MaterialChange[materialList.Count];

            for (int i = 0; i < materialList.Count; i++)
            {
                entries[i] = new MaterialChange()
                {
                    Name = materialList[i].name,
                    MaterialColour = materialList[i].color,
                    Metallic = materialList[i].GetFloat("_Metallic"),
                    Smoothness = materialList[i].GetFloat(materialList[i].SmoothnessProperty())
                };


                // get the applied locations
                List<Renderer> appliedLocations = changedReferences[materialList[i]];
                entries[i].materialAppliedLocations = new MaterialAppliedLocations();
                MaterialAppliedLocation[] appliedLocationEntries = new MaterialAppliedLocation[appliedLocations.Count];
                for (int j = 0; j < appliedLocations.Count; j++)
                {
                    appliedLocationEntries[j] = new MaterialAppliedLocation()
                    {
                        InstanceName = appliedLocations[j].GetComponentInParent<MeshNodeViewModel>().InstanceName,
                        PartName = appliedLocations[j].name
                    };
                }

                entries[i].materialAppliedLocations.materialAppliedLocations = appliedLocationEntries;
            }

            customMaterialConfiguration.ConfigurationDefinition.materialChanges = entries;
            customMaterialConfiguration.ConfigurationDefinition.ConfigurationName = configurationName;

            var ns = new XmlSerializerNamespaces();
            ns.Add("", "");

            GameObject go = Instantiate(_customConfigurationEntryPrefab, _configurationEntriesPanel, false);
            _customMaterialConfigurationEntries.Add(go);

            CustomMaterialConfigurationEntry entry = go.GetComponent<CustomMaterialConfigurationEntry>();
            entry.PopulateConfigurationEntry(customMaterialConfiguration, _swapMaterialManager, _customMaterialConfigurations.Count);
            _customMaterialConfigurations.Add(entry);
            
            // SaveToZipBytes touches only the plain definition objects, none of the Unity objects,
            // which is what lets it run on a thread-pool thread; the entry above was already
            // created on the calling thread.
            byte[] zipData = await Task.Run(() => SaveToZipBytes(customMaterialConfiguration));
            
            // If the bytes are less than 10, there's no info stored so we don't want to save it
            if (zipData != null && zipData.Length > 10)
            {
                await WebClientManager.Instance.UploadMaterialConfigurationAsync(_swapMaterialManager.GetModelID, zipData);
            }
        }

        /// <summary>
        /// Produces the archive bytes: indented UTF-8 XML with no namespace declarations, stored as
        /// the single entry materialconfiguration.xml, the name LoadMaterialConfigurationFile reads
        /// back.
        /// </summary>
        private byte[] SaveToZipBytes(MaterialConfigurationDefinition materialConfigurationDefinition)
        {
            byte[] zipData = null;
            // Serialize the configuration to XML
            XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace stops XmlSerializer adding the usual
            // xsi and xsd declarations to the root element.
            ns.Add("", "");
            
            using (MemoryStream configStream = new MemoryStream())
            {
                // Serialize XML with proper formatting
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    Encoding = Encoding.UTF8,
                    Indent = true
                };

                // The writer's using block must end before the stream is read, since disposing the
                // writer flushes its buffered XML into configStream.
                using (XmlWriter writer = XmlWriter.Create(configStream, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(MaterialConfigurationDefinition));
                    serializer.Serialize(writer, materialConfigurationDefinition, ns);
                }

                // After writing, the position sits at the end; rewinding lets the zip read the XML
                // from the start.
                configStream.Position = 0; // Reset stream position

                using (MemoryStream zipMemoryStream = new MemoryStream())
                {
                    // Create the ZIP file and add the config
                    using (ZipFile zip = new ZipFile())
                    {
                        // Add the config file to the ZIP
                        ZipEntry configEntry = zip.AddEntry("materialconfiguration.xml", configStream);
                        configEntry.ModifiedTime = DateTime.Now;

                        // Save the ZIP file
                        zip.Save(zipMemoryStream);
                    }
                    // ToArray copies every written byte regardless of Position, taken after the
                    // archive has been saved and the ZipFile disposed.
                    zipData = zipMemoryStream.ToArray();
                }
            }

            return zipData;
        }
    }
}
