/*
 * Pools PathDisplay and PathNodeIndicator objects and applies bulk operations to every active
 * display. The Get methods take an object from the unused list, or instantiate one, and add it to
 * the active list. The Return methods take it out of the active list, reparent it under this
 * manager and add it back to the unused list. Awake publishes the component as Instance through
 * Initialise.
 */
using XR.ProductionLayout.ComponentManipulationAnalysis;
using System.Collections.Generic;
using UnityEngine.XR;
using UnityEngine;

namespace Solrelia.PathAnalysis
{
	public class PathDisplayManager : MonoBehaviour
	{
		public static PathDisplayManager Instance { get; private set; }
		public XRServer.DevicePlatform DevicePlatform { get; private set; }

		List<PathDisplay> _activePathDisplays = new List<PathDisplay>();
		public List<PathDisplay> ActivePathDisplays => _activePathDisplays;
		[SerializeField]
		PathDisplay _pathDisplayPrefab;
		List<PathNodeIndicator> _activeNodeIndicators = new List<PathNodeIndicator>();
		List<PathDisplay> _unusedPathDisplays = new List<PathDisplay>();
		List<PathNodeIndicator> _unusedNodeIndicators = new List<PathNodeIndicator>();
		[SerializeField]
		PathNodeIndicator _pathNodeIndicatorPrefab;

		bool _hasInitialised;

		void Awake()
		{
			Initialise();
		}

		public void Initialise()
		{
			if (_hasInitialised == false)
			{
				Instance = this;
				_hasInitialised = true;
			}
		}

		/// <summary>
		/// The platform is stored before any path is shown, so each display can read it from this
		/// manager during DisplayPath.
		/// </summary>
		public void DisplayMultiplePaths(List<Path> paths, XRServer.DevicePlatform platform)
		{
			DevicePlatform = platform;

			foreach (Path path in paths)
			{
				DisplayPath(path);
			}
		}

		public void DisplayPath(Path path)
		{
			PathDisplay display = GetAvailablePathDisplay();
			display.DisplayPath(path, this);
		}

		/// <summary>
		/// The same playback time goes to every active display, so all of their avatars move in
		/// step.
		/// </summary>
		public void SetAllDisplaysProgress(double progressTime)
		{
			foreach (PathDisplay display in _activePathDisplays)
			{
				display.UpdateAvatarPosition(progressTime);
			}
		}

		public void SetAllDisplaysVisibility(bool visible)
		{
			foreach (PathDisplay pathDisplay in _activePathDisplays)
			{
				pathDisplay.SetVisibility(visible);
			}
		}

		public void ClearAllDisplays()
		{
			// The loop runs over a copy so it still works if clearing a display removes it from
			// the active list.
			foreach (PathDisplay pathDisplay in _activePathDisplays.ToArray())
			{
				pathDisplay.ClearCurrentPath();
			}
		}

		public PathDisplay GetAvailablePathDisplay()
		{
			PathDisplay display;
			if (_unusedPathDisplays.Count > 0)
			{
				display = _unusedPathDisplays[0];
				_unusedPathDisplays.Remove(display);
			}
			else
			{
				// New displays are created under this manager, whereas new indicators are created
				// without a parent until they are returned.
				display = Instantiate(_pathDisplayPrefab, transform);
			}
			_activePathDisplays.Add(display);

			return display;
		}

		public void ReturnPathDisplayToPool(PathDisplay pathDisplay)
		{
			if (_activePathDisplays.Contains(pathDisplay))
			{
				_activePathDisplays.Remove(pathDisplay);
			}
			// A display is reparented but not deactivated on return, unlike node indicators.
			pathDisplay.transform.SetParent(transform);
			_unusedPathDisplays.Add(pathDisplay);
		}

		public PathNodeIndicator GetAvailablePathNodeIndicator()
		{
			PathNodeIndicator indicator;
			if (_unusedNodeIndicators.Count > 0)
			{
				indicator = _unusedNodeIndicators[0];
				_unusedNodeIndicators.Remove(indicator);
			}
			else
			{
				indicator = Instantiate(_pathNodeIndicatorPrefab);
			}
			_activeNodeIndicators.Add(indicator);

			return indicator;
		}

		/// <summary>
		/// Each indicator is deactivated and reparented before the whole list is appended to the
		/// unused pool.
		/// </summary>
		public void ReturnNodeIndicatorsToPool(List<PathNodeIndicator> indicators)
		{
			foreach (PathNodeIndicator indicator in indicators)
			{
				if (_activeNodeIndicators.Contains(indicator))
				{
					_activeNodeIndicators.Remove(indicator);
				}
				indicator.gameObject.SetActive(false);
				indicator.transform.SetParent(transform);
			}
			_unusedNodeIndicators.AddRange(indicators);
		}
	}
}
