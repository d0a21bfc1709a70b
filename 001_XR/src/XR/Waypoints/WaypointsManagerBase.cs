using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using XR.Utility;
using XR.MultiUserClient;
using XR.External;
using XR.Assembly;
using XR.General;
using XR.ProductionLayout;
using UnityEngine;

namespace XR.Waypoints
{
	public abstract class WaypointsManagerBase : MonoBehaviour, IWaypointsManager, IWaypointsActionHandler
	{
		public static IWaypointsManager Instance { get; private set; }
		public event Action<bool> CanEditStatusChange;

		public bool CanEdit { get { return _isHost && !HasOverrideWaypoints; } }

		const string WAYPOINTS_XML_FILENAME = "WaypointsDefinition.xml";

		[SerializeField] protected WaypointsPanel _waypointsPanel;
		[SerializeField] private GameObject _waypointIndicatorPrefab;

		[SerializeField] private WaypointsDefinition _waypointsDefinition;
		private WaypointsDefinition _originalWaypointsDefinitionFromExperience;

		private Transform _waypointsParent;
		protected IPlayerManager _playerManager;

		private ComponentManager _componentManager;
		private LoadWaypointsFile _loadWaypointsFile;
		private ExperienceFileLoaded _waypointsExpFileLoader;
		private string[] _waypointStateStringSegments;

        //Public Waypoints Manager methods
		public IWaypointsPanel WaypointsPanel { get { return _waypointsPanel; } }
		public bool WaypointsVisible { get { return _waypointsVisible;} }
		public WaypointsAvailabilityState WaypointsAvailability { get;  protected set; }

		public List<Waypoint> OverrideWaypoints { get { return _overrideWaypoints; } set { _overrideWaypoints = value;  CanEditStatusChange(CanEdit); } }
		public List<WaypointIndicator> WaypointIndicators { get; private set; }
		public bool HasOverrideWaypoints { get { return _overrideWaypoints != null; } }


		private List<Waypoint> _overrideWaypoints;

		protected bool _hasInitialised;
		private bool _isHost = true;
		private bool _waypointsVisible = true;
		private int newWaypointIndex = 1;
		private bool _saveSuccessful;

		IWaypointsActionListener _actionListener;

		//Unity Methods
		void Awake()
		{
			Initialise();
		}


		void Start()
		{
			SetWaypointsAvailableState(WaypointsAvailabilityState.Undefined);
		}

		void OnDestroy()
		{
			if(WaypointIndicators != null)
			{
				foreach (var indicator in WaypointIndicators)
				{
					if (indicator != null && indicator.gameObject != null) Destroy(indicator.gameObject);
				}
			}
        
			if (_waypointsPanel != null && _waypointsPanel.gameObject != null) _waypointsPanel.DestroyPanel();

			SetWaypointsAvailableState(WaypointsAvailabilityState.FeatureDisabled);
			_actionListener?.SetActionHandler(null);

			if (BaseNetworkClientMain.Instance != null) BaseNetworkClientMain.Instance.OnPresenterStateChange -= OnPresenterStateChanged;
		}

		protected virtual void Initialise()
		{
			if (!_hasInitialised)
			{
				Instance = this;

				_originalWaypointsDefinitionFromExperience = new WaypointsDefinition();
				_loadWaypointsFile = new LoadWaypointsFile();

				_actionListener = ApplicationManager.Instance.WaypointsActionListener;
				_actionListener?.SetActionHandler(this);

				CanEditStatusChange += OnHostStatusChanged;
				if (BaseNetworkClientMain.Instance != null)
				{
					OnPresenterStateChanged(BaseNetworkClientMain.Instance.IsPresenter);
					BaseNetworkClientMain.Instance.OnPresenterStateChange += OnPresenterStateChanged;
				}

				_waypointsPanel.SetPanelIsShowing(false);
				_hasInitialised = true;
			}
		}


		void LoadWaypointsExperience(CADFile waypointsBaseFile, int waypointsExpIndex)
		{
			Initialise();

			#if !AUTHORING

			List<Experience> waypointsExpArray = new List<Experience>();
			waypointsExpArray.Add(waypointsBaseFile.Experiences[waypointsExpIndex]);

			_waypointsExpFileLoader = new ExperienceFileLoaded(_loadWaypointsFile);
			_waypointsExpFileLoader.LoadInBackground(waypointsBaseFile.Id, waypointsExpArray);
			_waypointsPanel.ProgressVM.ShowProgress("Processing Waypoints...");


			if (InteractionMenuManager.Instance.InteractionMenuMode == InteractionMenuMode.PanoramicImages)
			{
				PanoramicManager.Instance.ConvertToWaypoints(null);
				return;
			}//reuse loading waypoint code to load in panoramic models from the warehouse

			StartCoroutine(MonitorWaypointsDefinitionFileLoad());
			#endif
		}


		private IEnumerator MonitorWaypointsDefinitionFileLoad()
		{
			bool hasLoaded = false;

			//Wait while the background process runs
			while (!_waypointsExpFileLoader.IsComplete)
			{
				_waypointsPanel.ProgressVM.SetMessage("Processing Waypoints...");
				_waypointsPanel.ProgressVM.SetProgress(_waypointsExpFileLoader.Progress, true);
				yield return null;
			}

			//Once the process is complete, if it failed, report the error to the user and return.
			if (_waypointsExpFileLoader.WasCancelled == false)
			{
				if (_waypointsExpFileLoader.IsError)
				{
					_waypointsPanel.ErrorVM.SetCloseAction(() =>
					{
						SetWaypointsAvailableState(WaypointsAvailabilityState.ExperienceError);
					});

					_waypointsPanel.ErrorVM.ShowError("Waypoints", _waypointsExpFileLoader.Error);
				}
				else
				{
					hasLoaded = true;
				}
			}

			try
			{
				if (hasLoaded)
				{
					OnWaypointsDefinitionLoadComplete(_loadWaypointsFile.WaypointsDefinitions);
				}
				else
				{
					SetWaypointsAvailableState(WaypointsAvailabilityState.ExperienceError);
				}
			}
			finally
			{
				_waypointsExpFileLoader = null;
				_waypointsPanel.ProgressVM.SetProgress(1.0f);
			}
		}


		private void OnWaypointsDefinitionLoadComplete(List<WaypointsDefinition> loadedDefinition)
		{
			_waypointsDefinition = loadedDefinition[0];
			_waypointsDefinition.Initialise();
			_originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);
			EnsureCorrectWaypointIndicators();
			_waypointsPanel.SetPanelIsShowing(false);
			SetWaypointsAvailableState(WaypointsAvailabilityState.HasExperience);

			_waypointsPanel.HasUnsavedChanges = false;

			Debug.LogFormat("Obtained waypoints definition with {0} points", _waypointsDefinition.Waypoints.Count);
		}


		private void OnWaypointsXMLStringSegmentReceived(int totalSegments, int segmentIndex, string xmlSegment)
		{
			if (totalSegments <= 0 || segmentIndex < 0 || segmentIndex >= totalSegments)
			{
				Debug.LogWarning("Ignoring Waypoints XML string segment with invalid index " + segmentIndex + " of " + totalSegments);
				return;
			}

			if (segmentIndex == 0)
			{
				_waypointStateStringSegments = new string[totalSegments];
			}

			if (_waypointStateStringSegments == null || _waypointStateStringSegments.Length != totalSegments)
			{
				Debug.LogWarning("Ignoring Waypoints XML string segment that does not match the current segment set");
				return;
			}

			_waypointStateStringSegments[segmentIndex] = xmlSegment;

			string waypointsXMLString = "";
			bool hasRecievedAllStringSegments = true;
			//Stitch the split up string back together
			for (int i = 0; i < _waypointStateStringSegments.Length; i++)
			{
				if (_waypointStateStringSegments[i] == null)
				{
					hasRecievedAllStringSegments = false;
					continue;
				}

				waypointsXMLString += _waypointStateStringSegments[i];
			}

			if (hasRecievedAllStringSegments)
			{
				OnAllWaypointsXMLStringSegmentsReceived(waypointsXMLString);
			}
		}

		private void OnAllWaypointsXMLStringSegmentsReceived(string waypointsXMLString)
		{
			if (string.IsNullOrEmpty(waypointsXMLString))
			{
				Debug.Log("No Waypoints XML string received");
				return;
			}

			var newDefinition = _loadWaypointsFile.GetDefinitionFromXMLString(waypointsXMLString);

			if (newDefinition != null)
			{
				newDefinition.Initialise();
				_waypointsDefinition = newDefinition;
				EnsureCorrectWaypointIndicators();
				_waypointsPanel.HasUnsavedChanges = true;
				return;
			}

			Debug.LogError("Got NULL WaypointsDefinition when attempting to convert WaypointsXMLString");
		}


		private IEnumerator MonitorBackgroundSave(Action onSuccess)
		{
			string processMessage = "Saving Waypoints...";
			_waypointsPanel.ProgressVM.ShowProgress(processMessage);
			_waypointsPanel.ProgressVM.SetProgress(0f);
			var worker = new System.ComponentModel.BackgroundWorker();
			worker.DoWork += BackgroundSave;
			worker.RunWorkerCompleted += SaveCompleted;
			worker.RunWorkerAsync();

			yield return new WaitWhile(() => worker.IsBusy);

			_waypointsPanel.ProgressVM.SetProgress(1f);

			_actionListener?.NotifySave();

		   	SaveCompletedCallback(onSuccess);
		}


		private void BackgroundSave(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			var file = ZipUtilities.SaveToZipBytes(_waypointsDefinition, WAYPOINTS_XML_FILENAME);

			if (file != null && file.Length > 10)
			{
				var task = System.Threading.Tasks.Task.Run(() => WebClientManager.Instance.ExportWaypointExperienceAsync(AssemblyManager.Instance.Id, file, true));
				var saveResult = task.Result;

				if (!string.IsNullOrEmpty(saveResult.error))
				{
					e.Result = saveResult.error;
				}
				else
				{
					e.Result = saveResult.experienceName;
				}
				return;
			}

			e.Result = "Error: Failed to create layout data.";
		}


		private void SaveCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			string result = e.Error != null ? "Error: " + e.Error.Message : e.Result as string;

			if (String.IsNullOrEmpty(result))
				result = "Error: failed to save Waypoints";

			if (result.StartsWith("Error"))
			{
				_saveSuccessful = false;
				_waypointsPanel.ErrorVM.SetCloseAction(null);
				_waypointsPanel.ErrorVM.ShowError("Save Waypoints", result);
			}
			else
			{
				_saveSuccessful = true;
				_waypointsPanel.HasUnsavedChanges = false;
				_originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);
			}
		}

		private void SaveCompletedCallback(Action onSuccess)
		{
			InteractionMenuManager.Instance.SelectModelViewModel.UpdateIndividualCADFile(
				ApplicationManager.Instance.CurrentBaseCADFile.Id
			);

			if (_saveSuccessful && onSuccess != null) onSuccess();
		}


		void EnsureCorrectWaypointIndicators()
		{
			if(_waypointsParent == null)
			{
				_waypointsParent = new GameObject("Waypoints Parent").transform;
				if(_componentManager == null) 
                {
					_waypointsParent.transform.SetParent(transform);
				} else
                {
					_waypointsParent.transform.SetParent(_componentManager.transform, false);
                }
			}

			if(WaypointIndicators == null) WaypointIndicators = new List<WaypointIndicator>();

			List<Waypoint> waypointArray;
			if (_overrideWaypoints != null)
			{
				waypointArray = _overrideWaypoints;
			}
			else
			{
				waypointArray = _waypointsDefinition.Waypoints;
			}

			int i = 0;
			foreach (var waypoint in waypointArray)
			{
				if(i >= WaypointIndicators.Count)
				{
					var wpInd = Instantiate(_waypointIndicatorPrefab, _waypointsParent);
					var indicator = wpInd.GetComponent<WaypointIndicator>();
					WaypointIndicators.Add(indicator);
				}

				WaypointIndicators[i].SetWaypointDefinition(waypoint);

				i++;
			}

			SetWaypointsVisibility(_waypointsVisible);

			for (int j = i; j < WaypointIndicators.Count; j++)
			{
				WaypointIndicators[j].Disable();
			}

			_waypointsPanel.EnsureCorrectWaypointIdentifierRows(waypointArray);
			newWaypointIndex = _waypointsDefinition.Waypoints.Count;
		}

		protected virtual void SetWaypointsAvailableState(WaypointsAvailabilityState availabilityState)
		{
			WaypointsAvailability = availabilityState;

			switch (availabilityState)
			{
				case WaypointsAvailabilityState.HasExperience:
				case WaypointsAvailabilityState.NoExperience:
				case WaypointsAvailabilityState.ExperienceError:
					_waypointsPanel.SetPanelIsAvailable(true);
					break;
				default:
					_waypointsPanel.SetPanelIsAvailable(false);
					break;
			}
		}

		private void OnPresenterStateChanged(bool isHost)
		{
			_isHost = isHost;


			if (CanEditStatusChange != null) CanEditStatusChange(CanEdit);
		}

		private void OnHostStatusChanged(bool isHost)
		{
		}

		void NetworkUpdatedWaypointsXMLString()
		{
			if (_actionListener != null && _isHost)
			{
				var xmlString =_loadWaypointsFile.GetXMLStringFromDefinition(_waypointsDefinition);

				if (System.Text.Encoding.Default.GetByteCount(xmlString) > 1324)
				{
					//Split into byte sizes
					var splitArray = StringExtensions.ChunksUpTo(xmlString, 1324);

					for (int i = 0; i < splitArray.Count; i++)
					{
						Debug.LogWarning("Split string length = " + splitArray[i].Length + ", Byte size = " + System.Text.Encoding.Default.GetByteCount(splitArray[i]));
						_actionListener.SetWaypointsXMLString(splitArray.Count, i, splitArray[i]);
					}
				}
				else
				{
					_actionListener.SetWaypointsXMLString(1, 0, xmlString);
				}
			}
		}

		protected virtual bool IsWaypoint(string expName)
		{
			return expName == "waypoints";
		}

		public void ProcessWaypoints()
		{
			_componentManager = ComponentManager.Instance;
			CADFile baseCADFile = ApplicationManager.Instance.CurrentBaseCADFile;
			int waypointsExpIndex = -1;
			for (int i = 0, baseCADFileExpCount = baseCADFile.Experiences.Length; i < baseCADFileExpCount; i++)
			{
				var exp = baseCADFile.Experiences[i];
				if (IsWaypoint(exp.Name.ToLower()))
				{
					waypointsExpIndex = i;
					break;
				}
			}

			if (waypointsExpIndex > -1)
			{
				LoadWaypointsExperience(baseCADFile, waypointsExpIndex);
			}
			else
			{
				SetWaypointsAvailableState(WaypointsAvailabilityState.NoExperience);
				EnsureCorrectWaypointIndicators();
			}
		}

		public void SaveWaypointsExperience(Action onComplete)
		{
			StartCoroutine(MonitorBackgroundSave(onComplete));
		}
		public void ResetWaypointsExperience(Action onComplete)
		{
			_waypointsDefinition = new WaypointsDefinition(_originalWaypointsDefinitionFromExperience);
			EnsureCorrectWaypointIndicators();
			_waypointsPanel.HasUnsavedChanges = false;

			NetworkUpdatedWaypointsXMLString();

			if (onComplete != null) onComplete();
		}

		public void SetWaypointsVisibility(bool visibility)
		{
			_waypointsVisible = visibility;

			foreach (var waypointIndicator in WaypointIndicators)
			{
				waypointIndicator.SetVisible(visibility);
			}
		}

		public void EditWaypoint(Waypoint waypointSelected)
		{
			_waypointsPanel.EditWaypoint(waypointSelected);
		}

		public void NotifyWaypointEdit(Waypoint editedWaypoint)
		{
			Debug.LogWarning("In NotifyWaypointEdit, got that waypoint edited = " + editedWaypoint.Name);
			editedWaypoint.LinkedIndicator.UpdateVisuals(true);
			editedWaypoint.LinkedRow.UpdateVisuals();

			_waypointsPanel.HasUnsavedChanges = true;
			NetworkUpdatedWaypointsXMLString();
		}


		public void AddNewWaypoint(WaypointType waypointType)
		{
			if (_playerManager == null) _playerManager = IPlayerManager;
			if (_isHost)
			{
				var existingNames = _waypointsDefinition.Waypoints.Select(o => o.Name).ToList();
				var newWaypointName = UnityHelpers.GetNextAvailableName("New Waypoint", existingNames);


				Vector3 waypointPosition = Vector3.zero;

				switch (waypointType)
				{
					case WaypointType.ViewPosition:
                    {
						var headPosition = _playerManager.GetPosition(PlayerPositioningType.HeadPosition);
						waypointPosition = headPosition.ToXRSpace();
						break;
                    }
						
					case WaypointType.FeetPosition:
                    {
						var feetPosition = _playerManager.GetPosition(PlayerPositioningType.FeetPosition);
						waypointPosition = feetPosition.ToXRSpace();
						break;
                    }
				}
				var waypointRotation = _playerManager.GetYRotation().ToXRYRotation();

				var newWaypoint = new Waypoint(newWaypointName, string.Empty, waypointType, waypointPosition, waypointRotation);
				_waypointsDefinition.Waypoints.Add(newWaypoint);

				EnsureCorrectWaypointIndicators();

				NetworkUpdatedWaypointsXMLString();

				_waypointsPanel.HasUnsavedChanges = true;
			}
			else
			{
				Debug.LogError("Add called when not host");
			}
		}


		public void DeleteWaypoint(Waypoint waypointSelected)
		{
			if (_isHost)
			{
				_waypointsDefinition.Waypoints.Remove(waypointSelected);
				EnsureCorrectWaypointIndicators();

				NetworkUpdatedWaypointsXMLString();

				_waypointsPanel.HasUnsavedChanges = true;
			}
			else
			{
				Debug.LogError("Delete called when not host");
			}
		}
        #region RPCs

		public void SetActiveState(bool isActive)
		{
			if (isActive)
			{
				if (_actionListener == null)
				{
					_actionListener = ApplicationManager.Instance.WaypointsActionListener;
				}
			}
			else
			{
				_actionListener = null;
			}
		}

		public void RecieveWaypointsSavedNotification()
		{
			_originalWaypointsDefinitionFromExperience = new WaypointsDefinition(_waypointsDefinition);
			EnsureCorrectWaypointIndicators();
			_waypointsPanel.HasUnsavedChanges = false;
		}


		public void RecieveWaypointsXMLString(string waypointsXMLString)
		{
			//Only read when not the host as the host will originally have read it from their DB.
			if(!_isHost)
			{
				if (!string.IsNullOrEmpty(waypointsXMLString))
				{
					OnAllWaypointsXMLStringSegmentsReceived(waypointsXMLString);
				}
				else
				{
					Debug.LogWarning("No Waypoints override XML string received");
				}
			}
		}


		public void RecieveWaypointsXMLStringSegment(int totalSegments, int segmentIndex, string waypointsXMLString)
		{
			//Only read when not the host as the host will originally have read it from their DB.
			if (!_isHost)
			{
				if (!string.IsNullOrEmpty(waypointsXMLString))
				{
					OnWaypointsXMLStringSegmentReceived(totalSegments, segmentIndex, waypointsXMLString);
				}
				else
				{
					Debug.LogWarning("No Waypoints override XML string received");
				}
			}
		}

		#endregion

		public abstract void TeleportToWaypoint(Waypoint waypointSelected);

		public WaypointIndicator indicatorTest;
		protected abstract IPlayerManager IPlayerManager { get; }

		 public virtual void ManualToggleWaypointPanelActiveStatus(bool active)
        {

        }

    }
}
