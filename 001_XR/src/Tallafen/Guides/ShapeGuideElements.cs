using System;
using System.Xml.Serialization;
using UnityEngine;
using XR;

namespace Tallafen.Guides
{
	/// <summary>
	/// Defines the range of possible animations that a shape can have.
	/// </summary>
	public enum ShapeAnimationType
	{
		/// <summary>
		/// Members are bit values, and BobbingAndRotating is the combination of two of them; the
		/// enum has no [Flags] attribute.
		/// </summary>
		None = 0,
		Bobbing = 1 << 0,
		Rotating = 1 << 1,
		BobbingAndRotating = Bobbing | Rotating,
		Blipping = 1 << 2
	}

	/// <summary>
	/// Defines the range of possible shape types that can be placed.
	/// </summary>
	[Flags]
	public enum ShapeType
	{
		/// <summary>
		/// Single bits allow shape types to be combined in a filter.
		/// </summary>
		Arrow = 1 << 0,
		Hand = 1 << 1,
		Symbol = 1 << 2,
		Area = 1 << 3
	}
} // namespace Exp.Guides
