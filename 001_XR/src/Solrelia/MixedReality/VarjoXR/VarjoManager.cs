using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR.ARSubsystems;
using UnityEngine.XR;
using UnityEngine.XR.Management;
using System.Runtime.ConstrainedExecution;
using Varjo.XR;

namespace Solrelia.MixedReality.VarjoXR
{
	/// <summary>
	/// <para>
	/// The VarjoManager class is responsible for controlling the mixed reality and near view modes in the Varjo device.
	/// It starts and stops pass-through rendering, near view depth testing and environment reflections.
	/// </para>
	/// </summary>
	public class VarjoManager : MonoBehaviour
	{
		[NonSerialized] private Varjo.XR.VarjoCameraSubsystem _cameraSubsystem;
		[NonSerialized] private MixedRealityManager _mixedrealityManager;

		public event Action<bool> MixedRealityModeChanged;

		public static VarjoManager Instance { get; private set; }
		//variables
		public bool IsVarjoAvailable { get; private set; }
		public bool IsUsingNearViewMode { get; private set; }
		public bool IsUsingMixedReality { get; private set; }
		public bool IsUsingReflections { get; private set; }
		public float NearViewDistance { get; private set; }


		/// <summary>
		/// Resets near view and reflections to off with a 0.5 m default distance. The camera
		/// subsystem is only obtained when the active loader is a VarjoLoader, so otherwise it
		/// stays null.
		/// </summary>
		public void Initialize(MixedRealityManager mixedrealityManager)
		{
			_mixedrealityManager = mixedrealityManager;
			IsUsingNearViewMode = false;
			IsUsingReflections = false;
			NearViewDistance = 0.5f; // default near view distance is 0.5m.

			// get the reference to Varjo camera subsystem.
			if (XRGeneralSettings.Instance != null && XRGeneralSettings.Instance.Manager != null)
			{
				VarjoLoader loader = XRGeneralSettings.Instance.Manager.activeLoader as VarjoLoader;
				if (loader != null)
				{
					_cameraSubsystem = loader.cameraSubsystem as VarjoCameraSubsystem;

					// The cast can yield null, so Start is only called on a real subsystem.
					_cameraSubsystem?.Start();
					Debug.Log("Started Varjo camera subsystem");
				}
			}
		}

		//---------------------------------------------------------------------
		// Pass-Through Mode (Mixed Reality Mode) Logic.
		//---------------------------------------------------------------------

		/// <summary>
		/// Turns pass-through rendering on or off.
		/// </summary>
		/// <param name="state"></param>
		public void SetMixedRealityState(bool state)
		{
			// Transparency and rendering are switched in mirrored order: the background goes
			// transparent before pass-through starts, and turns opaque only after it stops.
			if (state)
			{
				//start mixed reality 
				VarjoRendering.SetOpaque(false);
				VarjoMixedReality.StartRender();
			}
			else
			{
				VarjoMixedReality.StopRender();
				VarjoRendering.SetOpaque(true);
			}
		}

		/// <summary>
		/// IMPORTANT: This method shouldn't be called anymore.
		/// </summary>
		/// <param name="isOn"></param>

		public void SetMixedReality(bool isOn)
		{
			Debug.LogError("Old Varjo Mixed Reality Mode Called");
			return;
		}

		//---------------------------------------------------------------------
		// Near View Mode Logic.
		//---------------------------------------------------------------------
		public void SetNearView(bool isOn)
		{
			if (isOn) StartNearViewMode();
			else StopNearViewMode();
		}

		#region NearViewMode

		/// <summary>
		/// Set the near view distance of the Varjo device. This will determine the distance at which chroma-keyed content becomes invisible.
		/// </summary>
		/// <param name="distance">The y value of the slider determines the new near view distance.</param>
		public void SetNearViewDistance(float distance)
		{
			this.NearViewDistance = distance;
			// The value is applied as given with no clamping here, so the caller's range bounds
			// it.
			VarjoRendering.SetDepthTestFarZ(this.NearViewDistance);
		}

		//---------------------------------------------------------------------
		// Reflections
		//---------------------------------------------------------------------

		/// <summary>
		/// If enabled, the app will use the reflections based on the room interior.
		/// For reflections to work, ambient reflections mode has to be changed to Custom reflections. 
		/// 
		/// </summary>
		/// <param name="isOn"></param>
		public void SetReflections(bool isOn)
		{
			// The flag is stored even while mixed reality is off, but the cubemap stream only
			// starts or stops while it is on.
			IsUsingReflections = isOn;
			if (_mixedrealityManager.IsUsingMixedReality)
			{
				if (isOn) StartReflections();
				else StopReflections();
			}
		}

		private void StartReflections()
		{
			//reflections
			VarjoMixedReality.environmentCubemapStream.Start();
			// The metadata stream is enabled on demand and checked again, so the coroutine only
			// runs once the stream reports enabled.
			if (!_cameraSubsystem.IsMetadataStreamEnabled)
			{
				_cameraSubsystem.EnableMetadataStream();
			}
			if (_cameraSubsystem.IsMetadataStreamEnabled)
			{
				// The coroutine ends on its own when reflections or mixed reality turn off.
				StartCoroutine(UpdateReflections());
			}
		}

		private void StopReflections()
		{
			VarjoMixedReality.environmentCubemapStream.Stop();
			_cameraSubsystem.DisableMetadataStream();
		}

		private void StartNearViewMode()
		{
			if (!IsUsingNearViewMode)
			{
				IsUsingNearViewMode = true;
				// The depth test runs from 0 to NearViewDistance. With the 0.5 m default it covers
				// 0 to 0.5 m.
				VarjoRendering.SetDepthTestNearZ(0);
				VarjoRendering.SetDepthTestFarZ(this.NearViewDistance);
				VarjoMixedReality.EnableDepthEstimation(); // enable depth estimation

				// Near view starts pass-through itself if it is off, but this does not change the
				// manager's IsUsingMixedReality.
				if (!_mixedrealityManager.IsUsingMixedReality) //if mixed reality was off, turn it on.
				{
					// make background transparent
					VarjoRendering.SetOpaque(false);
					VarjoMixedReality.StartRender();
				}
			}
		}

		private void StopNearViewMode()
		{
			if (IsUsingNearViewMode)
			{
				// Stopping disables depth estimation and, if mixed reality is off, stops the
				// pass-through near view started. The depth test range is left as it was.
				IsUsingNearViewMode = false;
				VarjoMixedReality.DisableDepthEstimation();
				if (!_mixedrealityManager.IsUsingMixedReality)
				{
					VarjoMixedReality.StopRender();
					VarjoRendering.SetOpaque(true);
				}
			}
		}
		#endregion

		#region ReflectionsCoroutine


		/// <summary>
		/// Enables reflection from the room using a custom cubemap texture, sent to the ReflectionProbe.
		/// Gathers the cubemap texture reference and sets the reference to the customReflectionTexture.
		/// </summary>
		/// <returns></returns>
		IEnumerator UpdateReflections()
		{
			//stash original reflection images and settings
			var originalTexture = RenderSettings.customReflectionTexture;
			// The settings are stashed before being overridden so they can be put back when the
			// loop ends.
			var originalRelection = RenderSettings.defaultReflectionMode;
			var originalAmbient = RenderSettings.ambientMode;

			//ambient lighting.
			RenderSettings.defaultReflectionMode = UnityEngine.Rendering.DefaultReflectionMode.Custom;
			RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Skybox;

			// The cubemap is copied every frame. The restore below runs only after either flag
			// turns false.
			while (IsUsingReflections && _mixedrealityManager.IsUsingMixedReality)
			{
				//send the reflection image to the reflection probe
				RenderSettings.customReflectionTexture = VarjoMixedReality.environmentCubemapStream.GetFrame().cubemap;
				yield return null; //continue to populate the reflection probe with updated sphere image.
			}

			//restore original images and settings
			RenderSettings.customReflectionTexture = originalTexture;
			RenderSettings.defaultReflectionMode = originalRelection;
			RenderSettings.ambientMode = originalAmbient;
		}
		#endregion


		private void Awake()
		{
			if (Instance == null)
			{
				Instance = this;
				// The first instance becomes the singleton and starts disabled. Its public methods
				// can still be called while disabled.
				enabled = false;
				return;
			}

			Debug.LogError("Duplicate VarjoManager");
			// Only this component is destroyed, not its GameObject.
			Destroy(this);
		}

		private void OnDestroy()
		{
			// The reference is only cleared when this is the registered instance, so a destroyed
			// duplicate leaves the singleton in place.
			if (Instance == this)
			{
				Instance = null;
			}
		}

	}

}
