/*
 * An editor-created asset that pairs an original shader with opaque and transparent replacement
 * materials for sectioning.
 */
using UnityEngine;

namespace Solrelia.Sectioning
{
	[CreateAssetMenu(fileName = "Sectioning Material Lookup", menuName = "Solrelia/SectioningMaterialLookup")]
	public class SectioningMaterialLookup : ScriptableObject
	{
		public Shader OriginalShader;

		public Material ReplacementOpaqueMaterial;

		public Material ReplacementTransparentMaterial;
	}
}
