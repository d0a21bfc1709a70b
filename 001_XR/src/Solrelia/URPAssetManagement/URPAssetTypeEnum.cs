/*
 * Names the render pipeline asset kinds, with Unknown as zero.
 */
using UnityEngine;

namespace Solrelia.URPAssetManagement
{
	public enum URPAssetTypeEnum
	{
		Unknown,
		ModelRendering,
		Cintoo
	}
}
