/*
 * Names box sides and alignment directions, and bundles a ray's start position with its direction.
 */
using UnityEngine;

namespace Solrelia.Alignment
{
	public enum AlignableSurfaceSide
	{
		PosX,
		NegX,
		PosY,
		NegY,
		PosZ,
		NegZ
	}

	public enum AlignmentDirection
	{
		Right,
		Left,
		Top,
		Bottom,
		Front,
		Back,
		None
	}

	public struct RayStruct
	{
		public Vector3 Position;
		public Vector3 Direction;
	}
}
