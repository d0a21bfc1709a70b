/*
 * Lets parts of a loaded component be swapped for more detailed geometry. Initialise stores the
 * CAD file and experience index, gives each named descendant listed in the definition an
 * UngroupNode, and registers with UngroupManager. When a node asks to ungroup, the experience
 * archive is fetched through FileCacheManager and the node's binary file is extracted into the
 * cache on a worker thread. The sub-model is then loaded through ProductionLayoutManager. The load
 * callback places the new model where the node was, hides the node, records an undo action and
 * notifies presenter listeners. UngroupManager's processing flag is set while this runs and
 * cleared when it ends.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Ionic.Zip;
using Solrelia.InteractionMenu;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.MultiUserClient;
using XR.ProductionLayout;
using XR.UndoRedo;
using ZipFile = Ionic.Zip.ZipFile;

namespace TS_Ungroup
{
    public class UngroupBehaviour : MonoBehaviour
    {
        [SerializeField] private UngroupDefinition _linkedUngroupDefinition;

        private UngroupManager _ungroupManager;
        private Dictionary<string, UngroupNode> _ungroupDict;
        private UngroupNode _lastSelectedUngroupNode;
        private CADFile _cadFile;
        private int _experienceIndex;
        private bool _zipFilesExtracted;
        private string _expFilePath;
        private string _binFileName;
        private FileCacheManager _cacheManager;

        [SerializeField] private ComponentInstance _childComponentInstance;

        /// <summary>
        /// Builds the name-to-node map used when ungroup mode changes. Each definition entry is
        /// handled inside its own try, so a missing or duplicate name is logged and the remaining
        /// entries are still processed.
        /// </summary>
        public void CreateDictionary()
        {
            _ungroupDict = new Dictionary<string, UngroupNode>();

            foreach (UngroupObject ungroupObj in _linkedUngroupDefinition.UngroupObjects)
            {
                try
                {
                    GameObject nodeGO = null;

                    // GetComponentsInChildren includes this transform itself. The first transform
                    // whose name matches is used.
                    foreach (Transform trans in transform.GetComponentsInChildren<Transform>())
                    {
                        if (trans.name == ungroupObj.Name)
                        {
                            nodeGO = trans.gameObject;
                            break;
                        }
                    }

                    if (nodeGO == null)
                        throw new System.Exception($"No Load Detail node with name {ungroupObj.Name} found");

                    // Find Component Instance, or Add Component Instance if needed
                    _childComponentInstance =  BaseComponentInstance.EnsureComponentInstance(transform.GetChild(0).gameObject, transform);

                    // The node component is added before the dictionary entry. A duplicate name
                    // that makes Add throw is logged by the catch below.
                    UngroupNode ungroupNode = nodeGO.AddComponent<UngroupNode>();
				    ungroupNode.Initialise(this, ungroupObj);
				    _ungroupDict.Add(ungroupObj.Name, ungroupNode);
                }
                catch (System.Exception e)
                {
                    Debug.LogErrorFormat("Could not create Dictionary entry for {0}, Error = {1}", ungroupObj.Name, e.ToString());
                }
            }
        }

        /// <summary>
        /// _linkedUngroupDefinition must be assigned before CreateDictionary, which reads it.
        /// Registering with the manager enables the ungroup-mode toggle in the menu.
        /// </summary>
        public void Initialise(UngroupDefinition ungroupDefinition, CADFile cadFile, int experienceIndex)
        {
            _cadFile = cadFile;
			_experienceIndex = experienceIndex;
			_ungroupManager = UngroupManager.Instance;
            _cacheManager = Managers.Get<FileCacheManager>();

			_linkedUngroupDefinition = ungroupDefinition;
			CreateDictionary();

            _ungroupManager.AddNewUngroupBehaviour(this);
			_ungroupManager.UngroupModeChanged += OnUngroupModeChanged;
			_ungroupManager.SetIsProcessingState(false);

		}

        public async Task UngroupChildNodeAsync(UngroupNode childNode)
        {
            // The flag is cleared on the success path by OnUngroupSubComponentLoadCompleted, not
            // here. On failure the catch clears it, closes the progress display and rethrows so
            // the awaiting caller sees the exception.
            _ungroupManager.SetIsProcessingState(true);
            Debug.LogWarningFormat("For Load Detail node {0}, binary file to load is {1}", childNode.UngroupObject.Name, childNode.UngroupObject.File);
            try
            {
                await UngroupNodeAsync(childNode);
            }
            catch
            {
                _ungroupManager.SetIsProcessingState(false);
                InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f);
                throw;
            }
        }

        private async Task UngroupNodeAsync(UngroupNode childNode)
        {
            InteractionMenuLayoutManager.Instance.ProgressVM.ShowProgress("Preparing Load Detail Files...");

            // Pass down parent instance ID
            _childComponentInstance.AssignInstanceId();
            // ExperienceData is static, so these values are shared with any other code reading it.
            ExperienceData.ModelId = _cadFile.Id;
            ExperienceData.Experience = new Experience(_cadFile.Experiences[_experienceIndex]);

            // Resolves the local path of the experience archive through the cache manager.
            // _expFilePath and _binFileName must be set before extraction, because the
            // worker-thread extraction reads these fields.
            _expFilePath = await _cacheManager.RequestExperienceAsync(
                ExperienceData.ModelId,
                ExperienceData.Experience.File,
                ExperienceData.Experience.Id,
                ExperienceData.Experience.ModifiedDate);
            _binFileName = childNode.UngroupObject.File;
            await PrepareBinaryFilesInCacheAsync();

            // The load callback reads this field rather than childNode to position the replacement
            // and hide the node.
            _lastSelectedUngroupNode = childNode;

            // Captured after AssignInstanceId above and passed to the sub-model load.
            int newComponentInstanceId = BaseComponentManagerBase.Instance.CurrentInstanceId();

            // Load new Bin file
            ProductionLayoutManager.Instance.LoadUngroupSubModel(_cacheManager.CachePath, childNode.UngroupObject.File, newComponentInstanceId,
                ((trans) => 
                    {
                        // Runs when the sub-model has loaded. The undo entry stores the parent
                        // instance id and node name, which is what UngroupManager.UndoUngroup
                        // needs to find the node again.
                        OnUngroupSubComponentLoadCompleted(trans);
                        UndoManager.Instance.Add(
                        new UngroupAction(_childComponentInstance.InstanceId, childNode.UngroupObject.Name));

                        if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter && ApplicationManager.Instance.UndoActionListener != null)
                        {
                            ApplicationManager.Instance.UndoActionListener.Ungroup(
                            _childComponentInstance.InstanceId, childNode.UngroupObject.Name);
                        }
                    }));

            // Sent right after the load is requested, without waiting for the callback.
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ApplicationManager.Instance.LayoutActionListener?.UngroupComponent(_childComponentInstance.InstanceId,
                        childNode.gameObject.name);
            }

			// Closes the progress display once the load has been requested. The processing flag
			// stays set until the callback runs.
			InteractionMenuLayoutManager.Instance.ProgressVM.SetProgress(1f);
		}

        private async Task PrepareBinaryFilesInCacheAsync()
        {
			// The zip scan and extraction run on the thread pool so the main thread is not
			// blocked.
			await Task.Run(() => ExtractSpecificBinaryFileToCache());
		}

		private void ExtractBinaryFilesToCache(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			ZipFile expFile = new ZipFile(_expFilePath);

			foreach (string entryName in expFile.EntryFileNames)
			{
                if (!System.IO.File.Exists(System.IO.Path.Combine(_cacheManager.CachePath, entryName)))
                { 
                    Debug.LogWarning("File in Ungroup exp not found in cache, extracting all");
                    expFile.ExtractExistingFile = ExtractExistingFileAction.OverwriteSilently;
                    expFile.ExtractAll(_cacheManager.CachePath);
                    return;
                }
            }

            Debug.LogWarning("All files in Ungroup exp were found in cache, not extracting");
		}

        private void ExtractSpecificBinaryFileToCache()
		{
            // The using block disposes the archive handle on return. If no entry name equals
            // _binFileName exactly, nothing is extracted and no error is raised.
            using (ZipFile zip1 = ZipFile.Read(_expFilePath))
            {
                foreach (ZipEntry entryFile in zip1)
                {
                    if (entryFile.FileName == _binFileName)
                    {
                        // Check if file is in Cache
                        if (System.IO.File.Exists(System.IO.Path.Combine(_cacheManager.CachePath, _binFileName)))
                        {
                            Debug.LogWarningFormat("{0} in Ungroup exp found in cache, not extracting from Exp"
                                , _binFileName);
						}
                        else
						{
							Debug.LogWarningFormat("{0} in Ungroup exp not found in cache, extracting now"
								, _binFileName);
						}

						// Both branches reach this call. DoNotOverwrite leaves an existing cached
						// copy in place, so the cache-hit case writes nothing.
						entryFile.Extract(_cacheManager.CachePath, ExtractExistingFileAction.DoNotOverwrite);
						return;
                    }
                }
            }
        }

        private void OnUngroupSubComponentLoadCompleted(Transform modelTransform)
        {
			Debug.LogWarning("In OnUngroupSubComponentLoadCompleted, with " + modelTransform.name);
			// GetComponentInChildren also checks modelTransform itself. Only the first
			// MeshNodeViewModel found is reset below.
			Component ungroupedMeshNode = modelTransform.GetComponentInChildren<MeshNodeViewModel>();

			// Parent new model with Load Detail prefab
			modelTransform.transform.SetParent(_lastSelectedUngroupNode.transform.parent, false);
			// SetParent with worldPositionStays false keeps local values. Copying the node's local
			// position, rotation and scale then puts the replacement in the node's slot under the
			// same parent.
			modelTransform.transform.localPosition = _lastSelectedUngroupNode.transform.localPosition;
			modelTransform.transform.localEulerAngles = _lastSelectedUngroupNode.transform.localEulerAngles;
			modelTransform.transform.localScale = _lastSelectedUngroupNode.transform.localScale;
			// The mesh node is set to identity, so the replacement's placement comes only from the
			// values copied onto modelTransform.
			ungroupedMeshNode.transform.localPosition = Vector3.zero;
			ungroupedMeshNode.transform.localRotation = Quaternion.identity;
			ungroupedMeshNode.transform.localScale = Vector3.one;

            if (BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter)
            {
                // Only the presenter pushes the new transform.
                modelTransform.GetComponent<ComponentInstance>().UpdateTransform();
			}

			// hide hovered child UngroupNode
			_lastSelectedUngroupNode.LinkUngroupedReplacement(modelTransform.transform);
			// The link lets UngroupNode.UndoUngroup destroy this replacement later. Deactivating
			// the node hides the original geometry while it stays findable for undo.
			_lastSelectedUngroupNode.gameObject.SetActive(false);

    		_ungroupManager.SetIsProcessingState(false);
		}

		// Turn highlight of all Bounding boxes on/off
		private void OnUngroupModeChanged(bool inUngroupMode)
        {
            // Every mapped node shows its bounding box with the manager's material in ungroup mode
            // and hides it otherwise.
            foreach (KeyValuePair<string, UngroupNode> kvp in _ungroupDict)
            {
                if (inUngroupMode)
                {
                    kvp.Value.BoundingBoxComponentInstance.ShowBoundingBox(_ungroupManager.BoundingBoxMaterial);
                }
                else
                {
                    kvp.Value.BoundingBoxComponentInstance.HideBoundingBox();
                }
            }
        }

        private void OnDestroy()
        {
            // Unregistering disables the menu toggle once no behaviours remain. Unsubscribing
            // stops mode changes from reaching this destroyed component.
            _ungroupManager.RemoveUngroupBehaviour(this);
			_ungroupManager.UngroupModeChanged -= OnUngroupModeChanged;
		}
    }
}
