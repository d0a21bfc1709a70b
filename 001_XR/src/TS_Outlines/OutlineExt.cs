using System.Collections.Generic;
using UnityEngine;

namespace TS_Outlines
{
	/// <summary>
	/// Outline effect of one object: while enabled, every mesh renderer under it gets a mask material
	/// and a fill material added after its own. The fill draws the outline in OutlineColor at
	/// OutlineWidth; the depth tests of the two materials follow OutlineMode.
	/// </summary>
	[DisallowMultipleComponent]
	public class OutlineExt : MonoBehaviour
	{
		private const string MASK_SHADER = "TS_Outlines/OutlineMask";
		private const string FILL_SHADER = "TS_Outlines/OutlineFill";

		private const string OUTLINE_COLOR = "_OutlineColor";
		private const string OUTLINE_WIDTH = "_OutlineWidth";
		private const string ZTEST_MASK = "_ZTestMask";
		private const string ZTEST_FILL = "_ZTestFill";

		// Depth comparison values as the shaders read them.
		private const int COMPARE_LESS_EQUAL = 4;
		private const int COMPARE_GREATER = 5;
		private const int COMPARE_ALWAYS = 8;

		[SerializeField] private OutlineMode _outlineMode = OutlineMode.OutlineAll;
		[SerializeField] private Color _outlineColor = Color.white;
		[SerializeField, Range(0f, 10f)] private float _outlineWidth = 2f;

		private Material _maskMaterial;
		private Material _fillMaterial;
		private readonly List<Renderer> _outlinedRenderers = new List<Renderer>();

		public OutlineMode OutlineMode
		{
			get => _outlineMode;
			set
			{
				_outlineMode = value;
				UpdateMaterialProperties();
			}
		}

		public Color OutlineColor
		{
			get => _outlineColor;
			set
			{
				_outlineColor = value;
				UpdateMaterialProperties();
			}
		}

		public float OutlineWidth
		{
			get => _outlineWidth;
			set
			{
				_outlineWidth = value;
				UpdateMaterialProperties();
			}
		}

		/// <summary>
		/// Writes colour, width and the mode's depth tests into the outline materials.
		/// </summary>
		public void UpdateMaterialProperties()
		{
			if (_maskMaterial == null || _fillMaterial == null) return;

			_fillMaterial.SetColor(OUTLINE_COLOR, _outlineColor);

			switch (_outlineMode)
			{
				case OutlineMode.OutlineAll:
					_maskMaterial.SetFloat(ZTEST_MASK, COMPARE_ALWAYS);
					_fillMaterial.SetFloat(ZTEST_FILL, COMPARE_ALWAYS);
					_fillMaterial.SetFloat(OUTLINE_WIDTH, _outlineWidth);
					break;
				case OutlineMode.OutlineVisible:
					_maskMaterial.SetFloat(ZTEST_MASK, COMPARE_ALWAYS);
					_fillMaterial.SetFloat(ZTEST_FILL, COMPARE_LESS_EQUAL);
					_fillMaterial.SetFloat(OUTLINE_WIDTH, _outlineWidth);
					break;
				case OutlineMode.OutlineHidden:
					_maskMaterial.SetFloat(ZTEST_MASK, COMPARE_ALWAYS);
					_fillMaterial.SetFloat(ZTEST_FILL, COMPARE_GREATER);
					_fillMaterial.SetFloat(OUTLINE_WIDTH, _outlineWidth);
					break;
				case OutlineMode.OutlineAndSilhouette:
					_maskMaterial.SetFloat(ZTEST_MASK, COMPARE_LESS_EQUAL);
					_fillMaterial.SetFloat(ZTEST_FILL, COMPARE_ALWAYS);
					_fillMaterial.SetFloat(OUTLINE_WIDTH, _outlineWidth);
					break;
				case OutlineMode.SilhouetteOnly:
					// Only the hidden part is filled, with no outline band round it.
					_maskMaterial.SetFloat(ZTEST_MASK, COMPARE_LESS_EQUAL);
					_fillMaterial.SetFloat(ZTEST_FILL, COMPARE_GREATER);
					_fillMaterial.SetFloat(OUTLINE_WIDTH, 0f);
					break;
			}
		}

		/// <summary>
		/// Gathers the renderers again, for when the geometry under the object has changed.
		/// </summary>
		public void UpdateRenderers()
		{
			if (!isActiveAndEnabled) return;

			OnDisable();
			OnEnable();
		}

		private void Awake()
		{
			var maskShader = Shader.Find(MASK_SHADER);
			var fillShader = Shader.Find(FILL_SHADER);
			if (maskShader != null && fillShader != null)
			{
				_maskMaterial = new Material(maskShader) { name = "OutlineMask (Instance)" };
				_fillMaterial = new Material(fillShader) { name = "OutlineFill (Instance)" };
			}
			else
			{
				Debug.LogWarning("OutlineExt: outline shaders not found; " + name + " is not outlined.");
			}

			UpdateMaterialProperties();
		}

		private void OnEnable()
		{
			if (_maskMaterial == null || _fillMaterial == null) return;

			// Renderers are gathered each time so parts added since the last enable are outlined too.
			_outlinedRenderers.Clear();
			foreach (var renderer in GetComponentsInChildren<Renderer>(true))
			{
				if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;

				var materials = new List<Material>(renderer.sharedMaterials);
				if (materials.Contains(_fillMaterial)) continue;

				materials.Add(_maskMaterial);
				materials.Add(_fillMaterial);
				renderer.sharedMaterials = materials.ToArray();
				_outlinedRenderers.Add(renderer);
			}
		}

		private void OnDisable()
		{
			foreach (var renderer in _outlinedRenderers)
			{
				if (renderer == null) continue;

				var materials = new List<Material>(renderer.sharedMaterials);
				materials.Remove(_maskMaterial);
				materials.Remove(_fillMaterial);
				renderer.sharedMaterials = materials.ToArray();
			}
			_outlinedRenderers.Clear();
		}

		private void OnDestroy()
		{
			if (_maskMaterial != null) Destroy(_maskMaterial);
			if (_fillMaterial != null) Destroy(_fillMaterial);
		}
	}
}
