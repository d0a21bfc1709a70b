using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using System.Linq;
using UnityEngine.Networking;
using TMPro;

namespace DalriRa
{
	/// <summary>
	/// Describes the kinds of Nodes that exist within Cintoo's data structure.
	/// </summary>
	/// <remarks>
	/// It is possible to terminate without one of these Nodes, but doing so invalidates the tree.
	/// Terminators near the root can only be <see cref="Workzone"/> Nodes. Terminators away from the root can only be
	/// <see cref="Model"/> or <see cref="Scan"/> Nodes.
	/// </remarks>
	public enum CintooNodeType
	{		/// <summary>
		/// Represents a Tree, Root, or failed load in the Cintoo node tree.
		/// </summary>
		None,		/// <summary>
		/// Represents a set of scans and model loaded onto the same space from <see cref="Scan"/> or <see cref="Model"/> nodes.
		/// </summary>
		Workzone,		/// <summary>
		/// Represents a point cloud scan of a particular Cintoo-scanned Workzone.
		/// Points should interact with the correct components.
		/// </summary>
		Scan,		/// <summary>
		/// Represents a .obj model of a particular Cintoo-scanned Workzone.
		/// Should interact with the correct components.
		/// </summary>
		Model
	}
}
