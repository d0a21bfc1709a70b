/*
 * Relays outline visibility and colour changes for CAD nodes between this client and a shared
 * action listener, and applies incoming changes locally. The local Change* and Network* methods
 * send through _actionListener, which is held only after SetActiveState(true), so each send is
 * skipped while inactive. Incoming SetOutlineState and SetOutlineColour calls either apply at once
 * or, while loading is unfinished or earlier commands still wait, append a closure to a queue that
 * one coroutine drains in order. Both paths end in PerformOutlineStateChanged or
 * PerformOutlineColourChange, which look the node up by assembly instance id and node path.
 */
using UnityEngine;
using XR.Assembly;
using XR.MultiUserClient;
using XR.ProductionLayout;
using System;
using System.Collections;
using System.Collections.Generic;
using XR.Utility;

namespace XR.ProductStructure
{
    public class BaseProductStructureManager : MonoBehaviour, IProductStructureActionHandler
    {
        #region Properties and Constants

        /// <summary>
        /// Set in Start through an as-cast, so it stays null when this component is not a
        /// ProductStructureManager.
        /// </summary>
        public static ProductStructureManager Instance { get; private set; }

        #endregion

        #region Global variables

        /// <summary>
        /// Pending incoming commands in arrival order. While this list is non-empty, every new
        /// command is queued too, so a later command never overtakes an earlier one.
        /// </summary>
        private readonly List<Action> _delayedProductStructureCommands = new List<Action>();
        private IProductStructureActionListener _actionListener;
        private ApplicationManager _applicationManager;

        /// <summary>
        /// True while ProcessDelayedRequests runs, so at most one draining coroutine is started.
        /// </summary>
        private bool _isProcessingRequests;

        #endregion

        #region Public methods

        /// <summary>
        /// Sends a node's outline on/off state, followed by its current outline colour, so
        /// receivers get both. Unlike NetworkOutlineColourChange, this dereferences the node, so it
        /// needs a non-null node.
        /// </summary>
        public void NetworkOutlineStateChange(CADNode cadNode, bool activeState)
        {
            if (_actionListener != null)
            {
                int instanceId = cadNode.Assembly.InstanceId;
                string path = cadNode.NodeRefString;
                _actionListener.SetOutlineState(instanceId, path, activeState);
                NetworkOutlineColourChange(cadNode, cadNode.GetOutlineEffectColour(false));
            }
        }

        public void NetworkOutlineColourChange(CADNode cadNode, Color colour)
        {
            if (_actionListener != null)
            {
                // A null node is sent as instance -1 with an empty path, which the receiving
                // PerformOutlineColourChange treats as a change to the default colour rather than
                // to a node.
                int instanceId = cadNode != null ? cadNode.Assembly.InstanceId : -1;
                string path = cadNode != null ? cadNode.NodeRefString : string.Empty;
                _actionListener.SetOutlineColour(instanceId, path, colour);
            }
        }

        public void NetworkRemoveOutlineChanges(int instanceId)
        {
            _actionListener?.RemoveOutlineChanges(instanceId);
        }

        /// <summary>
        /// Applies the change locally first, then forwards the same values to the listener.
        /// </summary>
        public void ChangeOutlineVisibility(int instanceId, string pathName, bool isOn)
        {
            PerformOutlineStateChanged(instanceId, pathName, isOn);
            _actionListener?.SetOutlineState(instanceId, pathName, isOn);
        }

        public void ChangeOutlineColour(int instanceId, string path, string colourProperties)
        {
            // An id of -1 addresses the panel's default highlight colour instead of a node.
            if (instanceId == -1)
            {
                BaseProductStructurePanel.Instance.SetDefaultColour(colourProperties.ToColor());
            }
            else
            {
                PerformOutlineColourChange(instanceId, path, colourProperties);
            }

            _actionListener?.SetOutlineColour(instanceId, path, colourProperties.ToColor());
        }

        public void ChangeGroupOutlineVisibility(Guid modelId, bool isOn)
        {
            // Each assembly grouped under the model id gets the change on its top node only;
            // descendants are not visited here.
            List<CADAssembly> groupedAssemblies = BaseProductStructurePanel.Instance.ModelListingOverlay.GetGroupedAssemblies(modelId);
            foreach (var assembly in groupedAssemblies)
            {
                PerformOutlineStateChanged(assembly.InstanceId, assembly.TopNode.NodeRefString, isOn);
                _actionListener?.SetOutlineState(assembly.InstanceId, assembly.TopNode.NodeRefString, isOn);
            }
        }

        public void ChangeGroupOutlineColour(Guid modelId, string colourProperties)
        {
            List<CADAssembly> groupedAssemblies = BaseProductStructurePanel.Instance.ModelListingOverlay.GetGroupedAssemblies(modelId);
            foreach (var assembly in groupedAssemblies)
            {
                PerformOutlineColourChange(assembly.InstanceId, assembly.TopNode.NodeRefString, colourProperties);
                _actionListener?.SetOutlineColour(assembly.InstanceId, assembly.TopNode.NodeRefString, colourProperties.ToColor());
            }
        }

        public void ClearAllOutlines()
        {
            ActiveOutlineEffects.RemoveAll();
        }

        #endregion

        #region IProductStructureActionHandler

        /// <summary>
        /// Activation fetches the listener only if none is held. Deactivation drops it, which turns
        /// every sending call into a no-op.
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            if (isActive)
            {
                if (_actionListener == null)
                    _actionListener = ApplicationManager.Instance.ProductStructureActionListener;
            }
            else
            {
                _actionListener = null;
            }
        }
        
        public void ProcessedLateJoinState() { }

        /// <summary>
        /// Applies now only when nothing is queued and loading has finished. With a production
        /// layout manager present, that means a layout is loaded and not loading, the swap check
        /// passes, and the instance is registered; without one, it means the application manager
        /// reports everything loaded.
        /// </summary>
        public void SetOutlineState(int instanceId, string path, bool visibility)
        {
            bool canDoCommand = false;
            if (_delayedProductStructureCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded
                        && !ProductionLayoutManager.Instance.IsLoading
                        && SwapComponentLoaded()
                        && AssemblyDictionary.Instance.HasInstance(instanceId))
                        canDoCommand = true;
                }
                else if (_applicationManager.IsEverythingLoaded)
                    canDoCommand = true;
            }

            if (canDoCommand)
            {
                PerformOutlineStateChanged(instanceId, path, visibility);
            }
            else
            {
                // Captures the arguments in a closure so the same call can be replayed once
                // loading completes.
                _delayedProductStructureCommands.Add(() =>
                {
                    PerformOutlineStateChanged(instanceId, path, visibility);
                });
                if (!_isProcessingRequests)
                    StartCoroutine(ProcessDelayedRequests());
            }
        }

        public void SetOutlineColour(int instanceId, string path, string colourProperties)
        {
            bool canDoCommand = false;
            if (_delayedProductStructureCommands.Count == 0)
            {
                if (ProductionLayoutManager.Instance != null)
                {
                    if (ProductionLayoutManager.Instance.HasLayoutLoaded
                        && !ProductionLayoutManager.Instance.IsLoading
                        && SwapComponentLoaded()
                        && AssemblyDictionary.Instance.HasInstance(instanceId))
                        canDoCommand = true;
                }
                else if (_applicationManager.IsEverythingLoaded)
                    canDoCommand = true;
            }

            if (canDoCommand)
            {
                PerformOutlineColourChange(instanceId, path, colourProperties);
            }
            else
            {
                _delayedProductStructureCommands.Add(() =>
                {
                    PerformOutlineColourChange(instanceId, path, colourProperties);
                });
                
                if (!_isProcessingRequests)
                    StartCoroutine(ProcessDelayedRequests());
            }
        }
        
        /// <summary>
        /// Polls every half second until the loading conditions hold or the queue empties, then
        /// runs queued commands from the front, one per frame. The wait condition checks
        /// IsEverythingLoaded whether or not a layout manager exists.
        /// </summary>
        private IEnumerator ProcessDelayedRequests()
        {
            _isProcessingRequests = true;
            while (((ProductionLayoutManager.Instance != null &&
                    (!ProductionLayoutManager.Instance.HasLayoutLoaded || ProductionLayoutManager.Instance.IsLoading))
                   || !SwapComponentLoaded() || !_applicationManager.IsEverythingLoaded)
                   && _delayedProductStructureCommands.Count > 0)
            {
                yield return new WaitForSeconds(0.5f);
            }
            while (_delayedProductStructureCommands.Count > 0)
            {
                _delayedProductStructureCommands[0].Invoke();
                // Removed only after invoking, so Count stays above zero while a command runs. Any
                // command arriving meanwhile is queued behind it rather than applied directly.
                _delayedProductStructureCommands.RemoveAt(0);
                yield return null;
            }

            _isProcessingRequests = false;
        }

        /// <summary>
        /// Extra readiness check for subclasses; the base always reports ready.
        /// </summary>
        protected virtual bool SwapComponentLoaded()
        {
            return true;
        }

        #endregion

        #region Protected methods

        private void PerformOutlineStateChanged(int instanceId, string path, bool visibility)
        {
            CADNode cadNode = GetCADNode(instanceId, path);
            cadNode?.SetOutlineEffectActive(visibility);
        }

        private void PerformOutlineColourChange(int instanceId, string path, string colourProperties)
        {
            // Negative ids, such as the -1 sent for a null node, set the panel's default colour
            // instead.
            if (instanceId >= 0)
            {
                CADNode cadNode = GetCADNode(instanceId, path);
                if (cadNode != null)
                {
                    cadNode.SetOutlineEffectColour(colourProperties.ToColor());
                }
                else
                {
                    Debug.Log($"[ProductStructure] failed to find node (instance={instanceId}, path={path})");
                }
            }
            else
            {
                BaseProductStructurePanel.Instance.SetDefaultColour(colourProperties.ToColor());
            }
        }

        private CADNode GetCADNode(int instanceId, string path)
        {
            CADAssembly assembly = AssemblyDictionary.Instance.GetAssembly(instanceId);
            // Yields null when the instance is not registered or the path has no node. The
            // visibility path then does nothing, while the colour path logs the miss.
            return assembly?.GetNode(path);
        }

        private void Start()
        {
            Instance = this as ProductStructureManager;
            // Cached for the readiness checks in SetOutlineState, SetOutlineColour and
            // ProcessDelayedRequests, so incoming commands depend on Start having run.
            _applicationManager = ApplicationManager.Instance;
        }

        #endregion
    }
}
