/*
 * Loads CAD model files into the Unity scene and reports stage and progress through the abstract
 * SetProgress and ShowProgressMessage hooks. ManageAsync registers a cancellation source and runs
 * DownloadFileAsync. That method first makes sure the file is in the local cache and gets its
 * path, holding a semaphore slot while it does so. It then switches to the main thread and builds
 * the model through ModelLoadFactory. ManageUngroupAsync skips the cache and builds straight from
 * a file path. Loader progress events are coalesced under _lockState, so at most one
 * RefreshProgress is queued on the main thread at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using XR.Assembly;
using XR.External;
using XR.General;
using XR.Metrics;
using XR.ModelLoad;
using XR.ProductionLayout;
using XR.Utility;
using Matrix4x4 = System.Numerics.Matrix4x4;
using System.Threading;
using Solrelia.Alignment;
namespace XR.CADLoad
{
	public abstract class BaseLoadManager : MonoBehaviour, ILoadManager
	{
		/// <summary>
		/// Receives models for non-component loads; ManageAsync passes it to DownloadFileAsync as
		/// the container parameter, and it is returned as the result's container.
		/// </summary>
		[SerializeField]
		private Transform _modelContainerTransform = null;
		/// <summary>
		/// Objects on this layer are moved to _modelLayer by SetModelLayers; objects on other
		/// layers are left alone.
		/// </summary>
		[SerializeField]
		[Layer]
		protected int _hiddenLayer;
		[SerializeField]
		[Layer]
		private int _modelLayer;
		
		/// <summary>
		/// Used as both the initial and the maximum count of the semaphore created in Awake, so it
		/// caps how many DownloadFileAsync calls are in the cache stage at once; 1 runs them one at
		/// a time.
		/// </summary>
		[SerializeField]
		protected int _taskLimit = 1;
		
		/// <summary>
		/// One source per ManageAsync or ManageUngroupAsync call still in flight; CancelLoad
		/// cancels them all, and RemoveCancellationSource takes each one out when its load ends.
		/// </summary>
		private readonly List<CancellationTokenSource> _cancelTokens = new List<CancellationTokenSource>();
		/// <summary>
		/// Files this manager is currently requesting from the cache; other loads of the same file
		/// poll until the file leaves this set.
		/// </summary>
		private readonly HashSet<CADFile> _cacheRequests = new HashSet<CADFile>();
		/// <summary>
		/// Guards _stage, _progress and _pendingRefresh, which are shared by the loader's progress
		/// callback and RefreshProgress on the main thread.
		/// </summary>
		private readonly object _lockState = new object();
		private SemaphoreSlim _semaphore;
		/// <summary>
		/// True from the moment a RefreshProgress is queued until it runs.
		/// </summary>
		private bool _pendingRefresh;
		protected string _stage;
		protected float _progress;
		/// <summary>
		/// Set in Awake to the first instance and cleared in OnDestroy.
		/// </summary>
		public static ILoadManager Instance;

		protected Action<bool> _pointCloudListener;

		protected abstract void SetProgress(float progress);
		protected abstract void ShowProgressMessage();
		protected abstract void RefreshSettings();

		public string Error { get; private set; }
		public bool IsComplete { get; private set; } = true;
		public bool CanCancel => _cancelTokens.Count > 0;
		public bool IsError { get; private set; }

		/// <summary>
		/// Cancels every registered source not already cancelled, then shows "Cancelling" at zero
		/// progress on the main thread. With no loads registered it does nothing, and it logs only
		/// if at least one source was newly cancelled.
		/// </summary>
		public void CancelLoad()
		{			
			var cancelled = false;
			if (_cancelTokens.Count > 0)
			{
				foreach (var tokenSource in _cancelTokens)
				{
					if (!tokenSource.IsCancellationRequested)
					{
						tokenSource.Cancel();
						cancelled = true;
					}					
				}

				_stage = "Cancelling";
				_progress = 0;
				MainThreadInvoker.Invoke(() =>
				{
					RefreshProgress();
				});
			}

			if (cancelled)
			{
				VerboseDebug.Log("[Load] cancelling load", LogType.Log);
			}
		}

		public async Task<LoadManagerResult> ManageAsync(External.CADFile file, bool isComponent = false)
		{
			IsComplete = false;
			IsError = false;
			Error = string.Empty;

			Debug.Log($"[Load] Loading: {file.Name}");

			// In case it's changed in the preferences
			RefreshSettings();

			// A new source for each call lets CancelLoad reach this load; RemoveCancellationSource
			// drops it again and pushes progress to 1.
			var cancelTokenSource = new CancellationTokenSource();
			lock (_cancelTokens)
			{
				_cancelTokens.Add(cancelTokenSource);
			}

			// t.Result rethrows if the download threw, for example when cancelled while waiting on
			// the semaphore, so the token is removed before that happens.
			return await DownloadFileAsync(file, isComponent, _modelContainerTransform, cancelTokenSource.Token).ContinueWith((t) =>
			{
				if (t.IsFaulted || t.IsCanceled)
				{
					RemoveCancellationSource(default, cancelTokenSource);
				}
				return RemoveCancellationSource(t.Result, cancelTokenSource);
			});
		}

		/// <summary>
		/// Loads a file that is already on disk at folderPath/binFileName, without going through
		/// the cache or the semaphore; the model always goes into a new "Container" object.
		/// </summary>
		public async Task<LoadManagerResult> ManageUngroupAsync(string folderPath, string binFileName)
		{
			IsComplete = false;
			IsError = false;
			Error = string.Empty;

			Debug.Log($"[Load] Loading: {binFileName} - ungroup");

			var fileName = Path.Combine(folderPath, binFileName);

			// In case it's changed in the preferences
			RefreshSettings();

			var cancelTokenSource = new CancellationTokenSource();
			lock (_cancelTokens)
			{
				_cancelTokens.Add(cancelTokenSource);
			}

			return await DownloadUngroupedFileAsync(fileName, cancelTokenSource.Token).ContinueWith((t) =>
			{
				return RemoveCancellationSource(t.Result, cancelTokenSource);
			});
		}

		/// <summary>
		/// GetComponentsInChildren includes the root but skips inactive objects, so only active
		/// nodes on the hidden layer are moved to the model layer.
		/// </summary>
		public void SetModelLayers(Transform modelRoot)
		{
			foreach (Transform t in modelRoot.GetComponentsInChildren<Transform>())
			{
				if (t.gameObject.layer == _hiddenLayer)
				{
					t.gameObject.layer = _modelLayer;
				}
			}
		}

		public void Clear()
		{
			ModelLoadFactory.Instance.Clear();
		}

		/// <summary>
		/// Hook called with the container's first child just before a successful result is
		/// returned; the base does nothing.
		/// </summary>
		protected virtual void ModelLoadFinished(Transform modelRoot)
		{
		}
		/// <summary>
		/// Returns the result unchanged so it can serve as the continuation's value, after
		/// detaching the source and queuing SetProgress(1) on the main thread.
		/// </summary>
		private LoadManagerResult RemoveCancellationSource(LoadManagerResult result, CancellationTokenSource cancelTokenSource)
		{
			// Loads finish on pool threads, and two may finish at once.
			lock (_cancelTokens)
			{
				_cancelTokens.Remove(cancelTokenSource);
			}

			MainThreadInvoker.Invoke(() =>
			{
				SetProgress(1);
			});

			return result;
		}

		/// <summary>
		/// Runs in three phases: cache and path under the semaphore, then the model build on the
		/// main thread, then wiring the model as a full assembly or as a component. Each early
		/// failure returns a LoadManagerResult carrying Error.
		/// </summary>
		private async Task<LoadManagerResult> DownloadFileAsync(CADFile cadFile, bool isComponentLoad, Transform container, CancellationToken cancelToken)
		{
			// Sits outside the try, so a wait cancelled while queued throws here without releasing
			// a slot it never took.
			await _semaphore.WaitAsync(cancelToken);
			string file = null;
			try
			{
				var cacheManager = Managers.Get<FileCacheManager>();
				if (!cacheManager.GetFileCachedStatus(cadFile))
				{
					_stage = $"Downloading {cadFile.Name}";
					_progress = 0;
					MainThreadInvoker.Invoke(() =>
					{
						RefreshProgress();
					});

					// Waits if the cache manager is downloading anything, if another load here is
					// requesting this file, or if this file's cache progress is partway. Example:
					// a progress of 0.4 waits, while 1 or a negative value does not trigger this
					// condition.
					if (cacheManager.IsDownloading || _cacheRequests.Contains(cadFile) || (cadFile.DownloadToCacheProgress >= 0 && cadFile.DownloadToCacheProgress < 1))
					{
						// Polls every 100 ms on a pool thread. On cancel it marks the load failed
						// and throws, which faults this method and releases the semaphore in the
						// outer finally.
						await Task.Run(async () =>
						{
							bool waitingForCacheProgress;
							do
							{
								// delay used to pause loop, and prevents a potential deadlock with shared progress property in CADFile class
								await Task.Delay(100);

								// check just after delay
								if (cancelToken.IsCancellationRequested)
								{
									IsComplete = true;
									IsError = true;
									Error = "Cancelled";
									Debug.Log($"[LoadManager] download cancelled");
									cancelToken.ThrowIfCancellationRequested();
								}

								// Recomputed on each pass, so the loop ends once progress reaches
								// 1 and the other two conditions have cleared.
								waitingForCacheProgress = cadFile.DownloadToCacheProgress >= 0 && cadFile.DownloadToCacheProgress < 1;
								if (waitingForCacheProgress)
								{
									ShowProgress(cadFile.DownloadToCacheProgress);
								}
							} while (cacheManager.IsDownloading || _cacheRequests.Contains(cadFile) || waitingForCacheProgress);
						});
					}
				}

				_stage = $"Loading {cadFile.Name}";
				_progress = 0;
				MainThreadInvoker.Invoke(() =>
				{
					RefreshProgress();
				});

				// Marks the file as in progress so concurrent loads of it wait in the loop above;
				// the inner finally removes it even if the request throws.
				_cacheRequests.Add(cadFile);
				try
				{
					// When BaseModelCADFile is set, the output is requested for this file;
					// otherwise the model is requested by Id. Both report through ShowProgress.
					if (cadFile.BaseModelCADFile != null)
					{
						file = await cacheManager.RequestOutputAsync(cadFile, cadFile.ModifiedDate, false, ShowProgress);
					}
					else
					{
						file = await cacheManager.RequestCADModelAsync(cadFile.Id, cadFile.ModifiedDate, cancelToken, ShowProgress);
					}
				}
				finally
				{
					_cacheRequests.Remove(cadFile);
				}
				
				// Checked after the request, because a request can still return normally once
				// cancellation has been asked for.
				if (cancelToken.IsCancellationRequested)
				{
					IsComplete = true;
					IsError = true;
					Error = "Cancelled";
					return new LoadManagerResult(Error);
				}

				// A null path means the cache could not supply the file, and a zero-length file
				// means it arrived empty; each ends the load with its own user-facing message.
				if (file == null)
				{
					Error = $"{cadFile.Name} is not available at this time.\n\nPlease try again later.";
					IsError = true;
					IsComplete = true;
					Debug.Log($"[LoadManager] load failed - no file");
					return new LoadManagerResult(Error);
				}
				else if (new FileInfo(file).Length == 0)
				{
					Error = $"{cadFile.Name} is not available for local download.";
					IsError = true;
					IsComplete = true;
					Debug.Log($"[LoadManager] load failed - empty file");
					return new LoadManagerResult(Error);
				}
			}
			finally
			{
				// The slot is released before the model build, so _taskLimit limits only the cache
				// stage.
				_semaphore.Release();
			}

			// Need to issue in Unity main thread, since line creation fails on a background thread
			await Awaitable.MainThreadAsync();

			// A component load builds into a fresh root-level GameObject; other loads use the
			// shared container.
			Transform modelContainer = isComponentLoad ? new GameObject("Container").transform : _modelContainerTransform;

			// visibility model is a relic...
			const bool isVisibilityModel = false;

			var forceDoubleSided = ApplicationManager.Instance.IsDoubleSided;

			var loadTask = ModelLoadFactory
				.Instance
				.CreateModelFromFileAsync(modelContainer, 
				                          file, 
				                          forceDoubleSided,
				                          isVisibilityModel, 
	                                      PreferenceManager.Instance.IgnoreMaterialSpecular, 
				                          cancelToken, 
				                          ProgressHandler);

			// WhenAny on a single task waits for it without rethrowing its exception, so a failure
			// is read from IsFaulted below.
			await Task.WhenAny(loadTask);
			// Set whatever the outcome, before the checks below.
			IsComplete = true;
			
			if (loadTask.IsFaulted)
			{
				IsError = true;
				Error = loadTask.Exception.Message;

				Debug.Log($"[LoadManager] load failed - {loadTask.Exception.Message}");

				return new LoadManagerResult(Error);
			}

			if (!loadTask.Result.hasCompletedSuccessfully)
			{
				IsError = true;
				Error = loadTask.Result.errorMessage;

				Debug.Log($"[LoadManager] load failed - {loadTask.Result.errorMessage}");

				return new LoadManagerResult(Error);
			}

			// A load that reports success but adds no child to the container is still an error;
			// the model is taken to be child 0.
			if (modelContainer.childCount == 0)
			{
				IsError = true;
				Error = "The model is empty";

				Debug.Log($"[LoadManager] load failed - empty model");

				return new LoadManagerResult(Error);
			}

			var model = modelContainer.GetChild(0);

			// Scale and diameter are written back onto the CADFile before the model is wired up.
			cadFile.UnitScale = loadTask.Result.unitScale;
			cadFile.Diameter = loadTask.Result.modelDiameter;
			CreateMeshNodeVMs(loadTask.Result.nodeBounds);
			var cadAssembly = CreateCADAssembly(loadTask.Result.assemblyDefinition);

			// A full load updates the global triangle counts, hands the container to
			// AssemblyManager and binds the assembly to the components it returns. A component
			// load stays self-contained: it gets a named container, alignment handling, and its
			// own triangle tracker.
			if (!isComponentLoad)
			{
				TriangleCountManager.Instance.SetTriangleValues(loadTask.Result.trianglesDefined, loadTask.Result.trianglesInstanced);
				
				AssemblyManager.Instance.ManageAssembly(container.gameObject , cadFile);
				cadAssembly.AssignMonoBehaviours(AssemblyManager.Instance.GetAllComponents(), AssemblyManager.Instance.CadFile);
			}
			else
			{
				modelContainer.name = loadTask.Result.assemblyDefinition.RootName;
				CreateAlignmentHandling(model.gameObject);
				model.gameObject.AddComponent<ModelTriangleDefinitionTracker>()
					.Initialize(loadTask.Result.trianglesDefined, loadTask.Result.trianglesInstanced);
			}

			ModelLoadFinished(model);

			// A component load returns the new container and its first child; a full load returns
			// the shared container and the loader's modelRoot.
			return new LoadManagerResult(isComponentLoad ? modelContainer : container, isComponentLoad ? model : loadTask.Result.modelRoot, loadTask.Result.unitScale, loadTask.Result.modelDiameter, cadAssembly);
		}
		
		/// <summary>
		/// On failure this sets Error, IsError and IsComplete, and returns the Error.
		/// </summary>
		private async Task<LoadManagerResult> DownloadUngroupedFileAsync(string fileName,CancellationToken cancelToken)
		{
			// Called on a thread-pool task: the model is built on Unity's main thread, as in DownloadFileAsync
			await Awaitable.MainThreadAsync();
			// Always a new container, so this path matches a component load but writes no scale or
			// diameter back to a CADFile.
			Transform modelContainer = new GameObject("Container").transform;

			// visibility model is a relic...
			const bool isVisibilityModel = false;

			var forceDoubleSided = ApplicationManager.Instance.IsDoubleSided;

			var loadTask = ModelLoadFactory
				.Instance
				.CreateModelFromFileAsync(modelContainer, 
				                          fileName, 
				                          forceDoubleSided,
				                          isVisibilityModel, 
				                          PreferenceManager.Instance.IgnoreMaterialSpecular, 
				                          cancelToken, 
				                          ProgressHandler);

			// As in DownloadFileAsync, a fault is read from IsFaulted rather than thrown.
			await Task.WhenAny(loadTask);
			IsComplete = true;

			if (loadTask.IsFaulted)
			{
				IsError = true;
				Error = loadTask.Exception.Message;
				return new LoadManagerResult(Error);
			}

			if (!loadTask.Result.hasCompletedSuccessfully)
			{
				IsError = true;
				Error = loadTask.Result.errorMessage;
				return new LoadManagerResult(Error);
			}

			if (modelContainer.childCount == 0)
			{
				IsError = true;
				Error = "The model is empty";
				return new LoadManagerResult(Error);
			}

			var model = modelContainer.GetChild(0);

			CreateMeshNodeVMs(loadTask.Result.nodeBounds);
			var cadAssembly = CreateCADAssembly(loadTask.Result.assemblyDefinition);
			
			modelContainer.name = loadTask.Result.assemblyDefinition.RootName;
			CreateAlignmentHandling(model.gameObject);
			model.gameObject.AddComponent<ModelTriangleDefinitionTracker>().Initialize(loadTask.Result.trianglesDefined,loadTask.Result.trianglesInstanced);

			ModelLoadFinished(model);

			return new LoadManagerResult(modelContainer, model, loadTask.Result.unitScale, loadTask.Result.modelDiameter, cadAssembly);
		}

		/// <summary>
		/// Forwards progress to the main thread unless the first registered load is being
		/// cancelled, so a "Cancelling" display is not overwritten; with nothing registered it
		/// still forwards.
		/// </summary>
		private void ShowProgress(float progress)
		{
			if (_cancelTokens.Count == 0 || !_cancelTokens[0].IsCancellationRequested)
			{
				MainThreadInvoker.Invoke(() =>
				{
					SetProgress(progress);
				});
			}
		}

		/// <summary>
		/// e.progress is on a 0–100 scale and becomes 0–1 here (45 becomes 0.45). Only the first
		/// event since the last refresh queues one; later events overwrite the values, so the
		/// queued refresh shows the latest.
		/// </summary>
		private void ProgressHandler(object sender, LoadProgressEventArgs e)
		{
			lock (_lockState)
			{
				_stage = e.stage.ToString();
				_progress = (float)e.progress / 100f;

				if (!_pendingRefresh)
				{
					_pendingRefresh = true;

					MainThreadInvoker.Invoke(() =>
					{
						RefreshProgress();
					});
				}
			}
		}

		/// <summary>
		/// Clearing the flag lets the next progress event queue another refresh. Holding the lock
		/// keeps stage and progress consistent while the subclass displays them.
		/// </summary>
		private void RefreshProgress()
		{
			lock (_lockState)
			{
				_pendingRefresh = false;

				if (_cancelTokens.Count > 0 && _cancelTokens[0].IsCancellationRequested)
				{
					_stage = "Cancelling";
				}
				ShowProgressMessage();
				SetProgress(_progress);
			}
		}

		private CADAssembly CreateCADAssembly(IAssemblyDefinition assemblyDefinition)
		{
			return new CADAssembly(assemblyDefinition);
		}

		/// <summary>
		/// For each object with bounds data, a non-leaf node gets a MeshNodeViewModel with its
		/// renderer bounds, mesh bounds, centre and a uniform scale (a scale of 2 gives (2,2,2)).
		/// Leaves and objects without data get nothing.
		/// </summary>
		private void CreateMeshNodeVMs(INodeBounds nodeBounds)
		{
			foreach (var obj in nodeBounds.AllBoundsObjects)
			{
				if (nodeBounds.TryGetBounds(obj, out var data))
				{
					if (!data.isLeaf)
					{
						var meshVM = obj.AddComponent<MeshNodeViewModel>();
						meshVM.RendererBounds = data.rendererBounds;
						meshVM.MeshBounds = data.meshBounds;
						meshVM.CentreR = data.centre;
						meshVM.GlobalScale = Vector3.one * data.scale;
					}
				}
			}
		}

		/// <summary>
		/// Only when an AlignmentManager exists: adds an AlignableObject with surfaces generated
		/// from the node, plus a ModelRulerManager linked to it.
		/// </summary>
		private void CreateAlignmentHandling(GameObject centredNode)
		{
			if (AlignmentManager.Instance != null)
			{
				var alignableObject = centredNode.AddComponent<AlignableObject>();
				alignableObject.GenerateAlignmentSurfaces(centredNode);
				var rulerManager = centredNode.AddComponent<ModelRulerManager>();
				rulerManager.SetAlignableObjectReference(alignableObject);
			}
		}

		/// <summary>
		/// The first instance registers itself and creates the semaphore; any later instance logs
		/// an error and stays unregistered.
		/// </summary>
		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
				_semaphore = new SemaphoreSlim(_taskLimit, _taskLimit);
			}
			else
			{
				Debug.LogError("Duplicate LoadManager class");
			}
		}

		/// <summary>
		/// Clears Instance only if it points at this object, so destroying a duplicate leaves the
		/// live instance registered.
		/// </summary>
		private void OnDestroy()
		{
			if ((BaseLoadManager)Instance == this)
			{
				Instance = null;
			}
		}
	}
}
