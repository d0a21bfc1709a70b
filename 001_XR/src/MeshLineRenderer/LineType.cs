/*
 * Lists the line shapes: flat ribbon, triangle, square and circle.
 */
using UnityEngine;

namespace MeshLineRenderer
{
	public enum LineType
	{
		FlatRibbon,
		Triangle,
		Square,
		Circle
	}
}
