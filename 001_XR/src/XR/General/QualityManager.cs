/*
 * Holds an inspector-filled table of quality levels and exposes the materials, shadow settings and
 * probe settings of the selected level as read-only properties. Each property reads the table at
 * the current index every time it is accessed, so callers see a new level only when they query
 * again. HighQualityTransparentMaterial always reads entry 0, whatever the current level.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Serialization;

namespace XR.General
{
	/// <summary>
	/// Handles swapping quality levels in order to establish performance sweet spots for mobile and mobile VR platforms
	/// </summary>
	public class QualityManager : MonoBehaviour
	{
		[FormerlySerializedAs("qualityLevels")] [SerializeField]
		protected QualityLevel[] _qualityLevels;

		/// <summary>
		/// Starts at 0, so the first table entry is in effect until SetQuality picks another.
		/// </summary>
		private int _qualityLevel;

		public int Level => _qualityLevel;

		public Material OpaqueMaterial => _qualityLevels[_qualityLevel].opaque;

		public Material TransparentMaterial => _qualityLevels[_qualityLevel].transparent;

		public Material PointCloudMaterial => _qualityLevels[_qualityLevel].points;

		public ShadowCastingMode CastShadows => _qualityLevels[_qualityLevel].castShadows;

		public bool ReceiveShadows => _qualityLevels[_qualityLevel].receiveShadows;

		public LightProbeUsage UseLightProbes => _qualityLevels[_qualityLevel].useLightProbes;

		public ReflectionProbeUsage UseReflectionProbes => _qualityLevels[_qualityLevel].useReflectionProbes;

		public Material HighQualityTransparentMaterial => _qualityLevels[0].transparent;

		public virtual void SetQuality(int level)
		{
			// Valid levels run from 0 to Length - 1: with 3 entries, 2 is accepted and 3 throws.
			if (level < 0 || level >= _qualityLevels.Length)
			{
				throw new ArgumentOutOfRangeException("SetQuality level");
			}

			if (level == _qualityLevel)
			{
				return;
			}

			_qualityLevel = level;
		}
	}
}
