/*
 * Hides and shows model parts by switching the colliders and mesh renderers on the CADModel layer
 * beneath each part's object off and on. It keeps records so parts can be restored last-first, one
 * by one, or all at once. Every change is passed to the matching CAD nodes. User-invoked changes
 * push undo actions, and for the presenter in a multi-user session each change is also sent
 * through the action listeners. Network requests enter through SetInstanceVisibility, which
 * applies them at once or queues them for a coroutine that waits until the named parts exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Solrelia.Minimap;
using UnityEngine;
using XR;
using XR.Assembly;
using XR.MultiUserClient;
using XR.QuadTree;
using XR.UndoRedo;
using XRServer;

namespace XR.Visibility
{
    public abstract class BaseHideShowManager : MonoBehaviour, IHideShowActionHandler
    {
        #region Fields

        /// <summary>
        /// Maps instance names to node view models. It is filled by SetInitialInstances and
        /// AddToInstances and is used to resolve network requests by name.
        /// </summary>
        protected readonly Dictionary<string, MeshNodeViewModel> _instances = new Dictionary<string, MeshNodeViewModel>();
        /// <summary>
        /// Hidden objects in the order they were hidden; Show() takes the last one, like a stack.
        /// Hide appends before its already-hidden check, so one object can appear more than once.
        /// </summary>
        protected readonly List<GameObject> _hiddenComponents = new List<GameObject>();
        /// <summary>
        /// Records what was switched off for each hidden object, so that showing it restores
        /// exactly those colliders and renderers.
        /// </summary>
        private readonly Dictionary<GameObject, HiddenStruct> _hiddenStructs = new Dictionary<GameObject, HiddenStruct>();

        /// <summary>
        /// Network requests for parts that are not loaded yet, or that are waiting behind such
        /// requests, kept in arrival order.
        /// </summary>
        private readonly List<NetworkedHideShowRequest> _delayedRequests = new List<NetworkedHideShowRequest>();
        /// <summary>
        /// True while a ProcessRequests coroutine runs, so that only one coroutine drains the
        /// queue.
        /// </summary>
        private bool _isProcessingRequests;

        /// <summary>
        /// Fetched lazily from ApplicationManager on first network use, and again by
        /// SetActiveState.
        /// </summary>
        private IHideShowActionListener _actionListener;

        #endregion

        #region Protected Methods

        /// <summary>
        /// Receives the child node view models of a hidden or shown object after its renderers have
        /// been switched.
        /// </summary>
        protected abstract void NotifyStateChanged(IEnumerable<MeshNodeViewModel> nodes, bool isHidden);

        #endregion

        /// <summary>
        /// A snapshot built by GetHiddenStruct: the CADModel-layer colliders and renderers under an
        /// object, including inactive ones, plus the descendant node view models that have no
        /// MeshRenderer of their own.
        /// </summary>
        private struct HiddenStruct
        {
            public List<MeshNodeViewModel> ChildNodes;

            public List<MeshRenderer> MeshRenderers;

            public List<MeshCollider> Colliders;
        }

        #region Public Properties
        /// <summary>
        /// Typed as the derived HideShowManager, so Awake assigns it only when this object is one.
        /// </summary>
        public static HideShowManager Instance { get; private set; }

        public bool CanShow => _hiddenComponents.Count > 0;

        #endregion

        #region Public Methods

        public void SetInitialInstances(Dictionary<string, MeshNodeViewModel> instances)
        {
            _hiddenComponents.Clear();
            _instances.Clear();
            // The entries are copied into this manager's own dictionary; the caller's dictionary
            // is not kept.
            foreach (var instance in instances)
            {
                _instances.Add(instance.Key, instance.Value);
            }
            ShowAll(false);
        }

        public void AddToInstances(Transform modelRoot)
        {
            // GetComponentsInChildren without the include-inactive flag skips inactive objects.
            // When two view models share an InstanceName, the first one found stays mapped.
            foreach (var nodeViewModel in new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>()))
            {
                if (!_instances.ContainsKey(nodeViewModel.InstanceName))
                {
                    _instances.Add(nodeViewModel.InstanceName, nodeViewModel);
                }
            }
        }

        public void RemoveFromInstances(Transform modelRoot)
        {
            foreach (var nodeViewModel in new List<MeshNodeViewModel>(modelRoot.GetComponentsInChildren<MeshNodeViewModel>()))
            {
                // View models without a name are skipped. A hidden instance is dropped from both
                // hidden records and, for the presenter, announced as visible over the network;
                // its colliders and renderers are left as they are.
                if (!string.IsNullOrEmpty(nodeViewModel.InstanceName) && _instances.ContainsKey(nodeViewModel.InstanceName))
                {
                    if (_hiddenComponents.Contains(_instances[nodeViewModel.InstanceName].gameObject))
                    {
                        _hiddenComponents.Remove(_instances[nodeViewModel.InstanceName].gameObject);
                        _hiddenStructs.Remove(_instances[nodeViewModel.InstanceName].gameObject);

                        if (BaseNetworkClientMain.Instance != null && BaseNetworkClientMain.Instance.IsPresenter)
                        {
                            ApplicationManager.Instance.HideShowActionListener.SetInstanceVisibility(true, nodeViewModel.InstanceName);
                        }
                    }
                    _instances.Remove(nodeViewModel.InstanceName);
                }
            }
        }

        /// <summary>Hides the gameObject (which should be an MeshNodeViewModel.GameObject)</summary>
        public virtual void Hide(GameObject component, bool updateParents = true, bool isUserInvoked = false)
        {
            // The object is pushed before the check below, so hiding it a second time adds another
            // entry.
            _hiddenComponents.Add(component);
            MeshNodeViewModel meshNodeViewModel = component.GetComponent<MeshNodeViewModel>();
            string instanceName = meshNodeViewModel != null ? meshNodeViewModel.InstanceName : string.Empty;

            // Already hidden: nothing is disabled twice, and no undo entry or network message is
            // sent.
            if (_hiddenStructs.ContainsKey(component))
            {
                return; // If we've already hidden it, return
            }

            // Builds a fresh snapshot, which also attaches a HiddenItem to the object of each
            // CADModel-layer renderer.
            HiddenStruct hideStruct = GetHiddenStruct(component);

            foreach (var item in hideStruct.Colliders)
                item.enabled = false;

            foreach (var item in hideStruct.MeshRenderers)
                item.enabled = false;

            // Child nodes are notified before the snapshot is stored and before this object's own
            // CAD node is announced.
            NotifyStateChanged(hideStruct.ChildNodes, true);

            _hiddenStructs.Add(component, hideStruct);

            AnnounceComponentHideShowStateChanged(component, true, updateParents);

            // Only user actions go onto the undo stack and are sent as undoable actions. The plain
            // visibility change below is sent on every call, by the presenter only.
            if (isUserInvoked && meshNodeViewModel != null)
            {
                UndoManager.Instance.Add(new HideAction(instanceName, meshNodeViewModel.AssemblyNode.DisplayName));
                UndoManager.Instance.SetState(true);
                NetworkUndoHideAction(instanceName, meshNodeViewModel.AssemblyNode.DisplayName);
            }

            NetworkVisibilityStateChange(false, instanceName);
        }

        /// <summary>Shows last hidden component</summary>
        /// <returns>component that was just shown</returns>
        public virtual GameObject Show(bool isUserInvoked = false)
        {
            if (_hiddenComponents.Count == 0)
            {
                return null;
            }

            // compItem is the same list, not a copy. After hiding A and then B, this takes B.
            List<GameObject> compItem = _hiddenComponents;
            GameObject component = compItem[^1];

            _hiddenComponents.Remove(component);

            MeshNodeViewModel meshNodeViewModel = component.GetComponent<MeshNodeViewModel>();
            string instanceName = meshNodeViewModel != null ? meshNodeViewModel.InstanceName : string.Empty;

            // An object without a snapshot, for example one removed by
            // RemoveFromHiddenStructsIfPresent, is logged and still announced as shown.
            if (_hiddenStructs.ContainsKey(component))
            {
                HiddenStruct hideStruct = _hiddenStructs[component];

                foreach (var item in hideStruct.Colliders)
                    item.enabled = true;

                // In transition mode, a renderer whose QuadTreeItem reports RendererDisabled stays
                // off and only loses its HiddenItem marker; colliders are re-enabled either way.
                if (ApplicationManager.Instance.IsTransitionMode)
                {
                    foreach (var item in hideStruct.MeshRenderers)
                    {
                        QuadTreeItem qtItem = item.GetComponent<QuadTreeItem>();
                        if (qtItem == null || !qtItem.RendererDisabled)
                        {
                            item.enabled = true;
                        }
                        // Unity's Destroy takes effect at the end of the frame; the marker
                        // identifies renderers this manager switched off.
                        Destroy(item.GetComponent<HiddenItem>());
                    }
                }
                else
                {
                    foreach (var item in hideStruct.MeshRenderers)
                    {
                        item.enabled = true;
                        Destroy(item.GetComponent<HiddenItem>());
                    }
                }

                NotifyStateChanged(hideStruct.ChildNodes, false);

                _hiddenStructs.Remove(component);
            }
            else
            {
                Debug.Log("[NodeVisibility] missing " + component.name);
            }

            // Always announced with updateParents true, so parent nodes are refreshed here.
            AnnounceComponentHideShowStateChanged(component, false, true);

            if (isUserInvoked && meshNodeViewModel != null)
            {
                UndoManager.Instance.Add(new ShowAction(instanceName, meshNodeViewModel.AssemblyNode.DisplayName));
                UndoManager.Instance.SetState(true);
                NetworkShowAction(meshNodeViewModel.InstanceName, meshNodeViewModel.AssemblyNode.DisplayName);
            }

            NetworkVisibilityStateChange(true, instanceName);

            return component;
        }

        /// <summary>Shows the specified MeshNodeViewModel.gameObject</summary>
        public virtual void Show(GameObject component, bool updateParents = true, bool isUserInvoked = false)
        {
            MeshNodeViewModel meshNodeViewModel = component.GetComponent<MeshNodeViewModel>();

            if (_hiddenComponents.Contains(component))
            {
                _hiddenComponents.Remove(component);
            }

            // Works whether or not the object was hidden. Without a stored snapshot, one is built
            // here, and the HiddenItem markers it attaches are destroyed again by the loops below.
            HiddenStruct hideStruct = GetHiddenStruct(component);

            foreach (var item in hideStruct.Colliders)
                item.enabled = true;

            if (ApplicationManager.Instance.IsTransitionMode)
            {
                foreach (var item in hideStruct.MeshRenderers)
                {
                    QuadTreeItem qtItem = item.GetComponent<QuadTreeItem>();
                    if (qtItem == null || !qtItem.RendererDisabled)
                    {
                        item.enabled = true;
                    }

                    Destroy(item.GetComponent<HiddenItem>());
                }
            }
            else
            {
                foreach (var item in hideStruct.MeshRenderers)
                {
                    item.enabled = true;
                    Destroy(item.GetComponent<HiddenItem>());
                }
            }

            AnnounceComponentHideShowStateChanged(component, false, updateParents);


            // The snapshot covers every descendant, so a descendant that was hidden on its own is
            // visible now. Its records are dropped so that Show() and ShowAll do not process it
            // again.
            foreach (MeshNodeViewModel mnvm in hideStruct.ChildNodes)
            {
                GameObject childGO = mnvm.gameObject;
                if (_hiddenComponents.Contains(childGO))
                {
                    _hiddenComponents.Remove(childGO);
                }

                if (_hiddenStructs.ContainsKey(childGO))
                {
                    _hiddenStructs.Remove(childGO);
                }
            }

            // Unlike Hide, which notifies before storing the snapshot, children are notified here
            // only after their records are cleared.
            NotifyStateChanged(hideStruct.ChildNodes, false);

            if (_hiddenStructs.ContainsKey(component))
            {
                _hiddenStructs.Remove(component);
            }

            if (isUserInvoked && meshNodeViewModel != null)
            {
                UndoManager.Instance.Add(new ShowAction(meshNodeViewModel.InstanceName, meshNodeViewModel.AssemblyNode.DisplayName));
                UndoManager.Instance.SetState(true);
                NetworkShowAction(meshNodeViewModel.InstanceName, meshNodeViewModel.AssemblyNode.DisplayName);
            }

            // Sent even when the object has no MeshNodeViewModel, in which case the name is empty.
            NetworkVisibilityStateChange(true, meshNodeViewModel != null ? meshNodeViewModel.InstanceName : string.Empty);
        }

        private void NetworkVisibilityStateChange(bool isVisible, string meshInstanceName)
        {
            // Looked up again on each call until ApplicationManager provides a listener.
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.HideShowActionListener;
            }

            // Only the presenter broadcasts; other clients change visibility locally and send
            // nothing.
            if (_actionListener != null && MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                _actionListener.SetInstanceVisibility(isVisible, meshInstanceName);
            }
        }

        private void NetworkShowAll()
        {
            if (_actionListener == null)
            {
                _actionListener = ApplicationManager.Instance.HideShowActionListener;
            }

            if (_actionListener != null && MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                _actionListener.ShowAllInstances();
            }
        }

        private void NetworkUndoHideAction(string instanceName, string displayName)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                // Skipped when no undo listener is set.
                ApplicationManager.Instance.UndoActionListener?.Hide(instanceName, displayName);
            }
        }

        private void NetworkShowAction(string instanceName, string displayName)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ApplicationManager.Instance.UndoActionListener?.Show(instanceName, displayName);
            }
        }

        private void NetworkShowAllAction(string[] instanceNames)
        {
            if (MultiUserManager.Instance != null && MultiUserManager.Instance.IsPresenter)
            {
                ApplicationManager.Instance.UndoActionListener?.ShowAll(instanceNames);
            }
        }

        /// <summary>Shows all hidden components</summary>
        public virtual bool ShowAll(bool isUserInvoked = false)
        {
            // Returns false and sends nothing when no object is recorded as hidden.
            if (_hiddenComponents.Count == 0)
            {
                return false;
            }

            List<string> instanceNames = new List<string>();

            try
            {
                foreach (GameObject component in _hiddenComponents)
                {
                    // Destroyed Unity objects compare equal to null and are skipped.
                    if (component == null)
                    {
                        continue;
                    }

                    // Each instance name is collected once, for the undo action and the network
                    // message.
                    if (component.TryGetComponent(out MeshNodeViewModel meshNodeViewModel) && !instanceNames.Contains(meshNodeViewModel.InstanceName))
                    {
                        instanceNames.Add(meshNodeViewModel.InstanceName);
                    }

                    // Only objects that have a snapshot get their colliders and renderers
                    // restored, but every non-null object is still announced as shown.
                    if (_hiddenStructs.ContainsKey(component))
                    {
                        // Returns the cached snapshot, because its key was just checked.
                        HiddenStruct hideStruct = GetHiddenStruct(component);

                        foreach (var item in hideStruct.Colliders)
                            item.enabled = true;

                        if (ApplicationManager.Instance.IsTransitionMode)
                        {
                            foreach (var item in hideStruct.MeshRenderers)
                            {
                                QuadTreeItem qtItem = item.GetComponent<QuadTreeItem>();
                                if (qtItem == null || !qtItem.RendererDisabled)
                                {
                                    item.enabled = true;
                                }

                                if (item.TryGetComponent(out HiddenItem hiddenComp))
                                {
                                    Destroy(hiddenComp);
                                }
                            }
                        }
                        else if (hideStruct.MeshRenderers != null && hideStruct.MeshRenderers.Count > 0)
                        {
                            foreach (var item in hideStruct.MeshRenderers)
                            {
                                item.enabled = true;
                                if (item.TryGetComponent(out HiddenItem hiddenComp))
                                {
                                    Destroy(hiddenComp);
                                }
                            }
                        }

                        NotifyStateChanged(hideStruct.ChildNodes, false);
                    }

                    // Now that we've made the object visible again, go through hierarchy and make sure the visible flags are set correctly
                    AnnounceComponentHideShowStateChanged(component, false, true);
                }
            }
            catch (Exception e)
            {
                Debug.LogError($"[NodeVisibility] Exception in ShowALL ({e.Message})\n{e.StackTrace}");
            }

            // An exception ends the loop early, yet both records are still cleared here, so
            // objects the loop did not reach are no longer tracked as hidden.
            _hiddenComponents.Clear();
            _hiddenStructs.Clear();

            if (isUserInvoked && instanceNames.Count > 0)
            {
                UndoManager.Instance.Add(new ShowAllAction(instanceNames.ToArray()));
                UndoManager.Instance.SetState(true);
                NetworkShowAllAction(instanceNames.ToArray());
            }

            // Sent on every call that found hidden objects, user-invoked or not, by the presenter
            // only.
            NetworkShowAll();
            
            return true;
        }

        /// <summary>
        /// Clear all the hidden components
        /// </summary>
        public void Reset()
        {
            // Only the records are cleared; disabled colliders and renderers and their HiddenItem
            // markers stay as they are.
            _hiddenComponents.Clear();
            _hiddenStructs.Clear();
        }

        public IEnumerator ProcessRequests()
        {
            // Keeps a second coroutine from draining the queue at the same time.
            if (_isProcessingRequests)
            {
                yield break;
            }

            _isProcessingRequests = true;


            try
            {
                List<NetworkedHideShowRequest> processedRequests = new List<NetworkedHideShowRequest>();
                Dictionary<NetworkedHideShowRequest, int> failCounts = new Dictionary<NetworkedHideShowRequest, int>();

                // No request is attempted until ApplicationManager reports that everything is
                // loaded.
                if (!ApplicationManager.Instance.IsEverythingLoaded)
                {
                    yield return new WaitUntil(() => ApplicationManager.Instance.IsEverythingLoaded);
                }

                while (_delayedRequests.Count > 0)
                {
                    // Each pass waits half a second of real time, which timeScale does not affect.
                    yield return new WaitForSecondsRealtime(0.5f);

                    processedRequests.Clear();
                    foreach (var request in _delayedRequests)
                    {
                        // A show request with an empty part name means "show all". It runs in
                        // queue order, so it also undoes hides applied earlier in the same pass.
                        if (request.Show && string.IsNullOrEmpty(request.PartName))
                        {
                            ShowAll(false);
                            processedRequests.Add(request);
                        }
                        else
                        {
                            // Requests are applied without undo entries. A part not yet in
                            // _instances stays queued, and its miss count rises by one per pass.
                            if (_instances.ContainsKey(request.PartName))
                            {
                                if (request.Show)
                                {
                                    Show(_instances[request.PartName].gameObject, true, false);
                                }
                                else
                                {
                                    Hide(_instances[request.PartName].gameObject, true, false);
                                }

                                processedRequests.Add(request);
                            }
                            else
                            {
                                if (failCounts.ContainsKey(request))
                                {
                                    failCounts[request]++;
                                }
                                else
                                {
                                    failCounts.Add(request, 1);
                                }
                            }
                        }
                    }

                    foreach (var pair in failCounts)
                    {
                        // After more than 240 missed passes, about two minutes at half a second
                        // each, the request is dropped with a warning.
                        if (pair.Value > 240)
                        {
                            Debug.LogWarning($"[NodeVisibility] Ignoring visibility request - failed to find '{pair.Key}'");
                            processedRequests.Add(pair.Key);
                        }
                    }

                    // Removal waits until after the pass so that the queue is not changed while it
                    // is being iterated.
                    foreach (var item in processedRequests)
                    {
                        _delayedRequests.Remove(item);
                        if (failCounts.ContainsKey(item))
                        {
                            failCounts.Remove(item);
                        }
                    }
                }
            }
            finally
            {
                // Cleared when the queue empties or an exception ends the coroutine, which lets
                // SetInstanceVisibility start a new one.
                _isProcessingRequests = false;
            }
        }

        /// <summary>
        /// provides the corresponding model object with a given instance name
        /// </summary>
        public GameObject GetInstanceObject(string instanceName)
        {
            // An exact name match is tried first.
            if (_instances.ContainsKey(instanceName))
            {
                return _instances[instanceName].gameObject;
            }

            // Otherwise the last colon-separated segment is taken as a child's name. For "A:B:C"
            // the parent key is "A:B:", with its trailing colon, and the direct child named "C" of
            // that instance is returned. Deeper descendants are not searched.
            string[] splits = instanceName.Split(':');
            string firstPart = "";

            for (int i = 0; i < splits.Length - 1; i++)
            {
                firstPart += splits[i] + ":";
            }

            if (_instances.ContainsKey(firstPart))
            {
                GameObject parent = _instances[firstPart].gameObject;
                for (int i = 0; i < parent.transform.childCount; i++)
                {
                    if (parent.transform.GetChild(i).name == splits[splits.Length - 1])
                    {
                        return parent.transform.GetChild(i).gameObject;
                    }
                }
            }

            return null;
        }

        public void RemoveFromHiddenStructsIfPresent(GameObject objectToRemove)
        {
            // The object stays in the hidden list.
            if (_hiddenStructs.ContainsKey(objectToRemove))
            {
                _hiddenStructs.Remove(objectToRemove);
            }
        }

        #endregion

        /// <summary>
        /// set the action listener
        /// </summary>
        public void SetActiveState(bool isActive)
        {
            // Reads the listener again on every call.
            _actionListener = ApplicationManager.Instance.HideShowActionListener;
        }

        /// <summary>
        /// change the visibility of a part instance
        /// </summary>
        public void SetInstanceVisibility(bool visibility, string instanceName)
        {
            // A request is queued when others are pending, to keep their order, or when the part
            // is not known yet. Otherwise it is applied at once, without undo entries.
            if (_delayedRequests.Count > 0 || !_instances.ContainsKey(instanceName))
            {
                _delayedRequests.Add(new NetworkedHideShowRequest(visibility, instanceName));
                // Started only when no processing coroutine is running; a running one picks up the
                // new entry on its next pass.
                if (!_isProcessingRequests)
                {
                    CoroutineManager.Start(ProcessRequests());
                }
            }
            else
            {
                if (visibility)
                {
                    Show(_instances[instanceName].gameObject, true, false);
                }
                else
                {
                    Hide(_instances[instanceName].gameObject, true, false);
                }
            }
        }

        public void ShowAllInstances()
        {
            // Queued behind pending requests so that it runs after them; this method does not
            // start a coroutine itself.
            if (_delayedRequests.Count > 0)
            {
                _delayedRequests.Add(new NetworkedHideShowRequest(true, string.Empty));
            }
            else
            {
                ShowAll(false);
            }
        }

        #region Private Methods

        private HiddenStruct GetHiddenStruct(GameObject gameObject)
        {
            // A cached snapshot is returned unchanged, so a hidden object keeps the components it
            // had when it was hidden.
            if (_hiddenStructs.TryGetValue(gameObject, out HiddenStruct hideStruct))
            {
                return hideStruct;
            }

            // Passing true includes inactive descendants; the object's own components are searched
            // as well.
            List<MeshCollider> colliders = new List<MeshCollider>(gameObject.GetComponentsInChildren<MeshCollider>(true));
            List<MeshRenderer> meshRenderers = new List<MeshRenderer>(gameObject.GetComponentsInChildren<MeshRenderer>(true));
            List<MeshNodeViewModel> meshNodeViewModels = new List<MeshNodeViewModel>(gameObject.GetComponentsInChildren<MeshNodeViewModel>(true));

            List<MeshCollider> cadColliders = new List<MeshCollider>();
            List<MeshRenderer> cadMeshRenderers = new List<MeshRenderer>();
            List<MeshNodeViewModel> hiddenNodeViewModels = new List<MeshNodeViewModel>();
            
            // Only components on the CADModel layer are switched. NameToLayer returns -1 when no
            // such layer exists, and then nothing matches.
            int layer = LayerMask.NameToLayer("CADModel");

            foreach (var collider in colliders)
            {
                if (collider.gameObject.layer == layer)
                {
                    cadColliders.Add(collider);
                }
            }

            foreach (var meshRenderer in meshRenderers)
            {
                if (meshRenderer.gameObject.layer == layer)
                {
                    cadMeshRenderers.Add(meshRenderer);
                    // The marker is added at most once per object.
                    if (!meshRenderer.GetComponent<HiddenItem>())
                    {
                        meshRenderer.gameObject.AddComponent<HiddenItem>();
                    }
                }
            }

            foreach (var nodeViewModel in meshNodeViewModels)
            {
                // View models that have a MeshRenderer on the same object are left out of
                // ChildNodes. The root object itself is included when it has no MeshRenderer.
                if (nodeViewModel.GetComponent<MeshRenderer>() == null)
                {
                    hiddenNodeViewModels.Add(nodeViewModel);
                }
            }

            hideStruct = new HiddenStruct
            {
                Colliders = cadColliders,
                MeshRenderers = cadMeshRenderers,
                ChildNodes = hiddenNodeViewModels
            };

            return hideStruct;
        }

        /// <summary>
        /// Passes the changed hide state on to the CAD node of the given object
        /// </summary>
        /// <param name="updateParents">false to skip iterating through parent objects</param>
        protected void AnnounceComponentHideShowStateChanged(GameObject changedObject, bool isHidden, bool updateParents)
        {
            CADNode changedNode = AssemblyDictionary.Instance.GetNode(changedObject.transform);
            // Without a CAD node, the error is logged and nothing is updated.
            if (changedNode == null)
            {
                Debug.LogError("In AnnounceComponentHideShowStateChanged, failed to locate CADNode for gameObject with name = " + changedObject.name);
                return;
            }
            changedNode.SetComponentHideState(isHidden, updateParents);
        }

        #endregion

        #region Unity Lifecycle

        private void Awake()
        {
            // The first instance wins; later ones log an error, stay alive and do not replace it.
            if (Instance == null)
            {
                Instance = this as HideShowManager;
            }
            else
            {
                Debug.LogError("multiple hideShowManagers found?");
            }
        }

        private void OnDestroy()
        {
            // Clears the static reference only when it points at this object.
            if (Instance == (this as HideShowManager))
            {
                Instance = null;
            }
        }

        #endregion
    }
}
