/*
 * Holds one named overlay's touchpad split, grip rule and materials, which
 * ControllerOverlayViewModel looks up by name.
 */
using System;
using UnityEngine;

/// <summary>
/// An overlay data structure.
/// </summary>
[Serializable]
public class OverlayData
{
	#region Data Members

	public string overlayName;
	public TouchpadSplit split;
	public Material upperFull;
	public Material lower;
	public Material grip;
	public GripOn gripOn;
	#endregion Data Members

	#region Methods

	/// <summary>
	/// Must be called before using this daatset.
	/// </summary>
	public void Initialise()
	{
		// Replaces each material with its own copy, so colour changes do not touch the shared
		// asset. Null entries stay null, and a second call copies the copies.
		upperFull = CreateMaterialInstance(upperFull);
		lower = CreateMaterialInstance(lower);
		grip = CreateMaterialInstance(grip);
	}

	public Material CreateMaterialInstance(Material originalMaterial)
	{
		if (originalMaterial == null)
		{
			return null;
		}

		var name = originalMaterial.name;
		var materialInstance = UnityEngine.Object.Instantiate(originalMaterial);
		materialInstance.name = name + "-Instance";
		return materialInstance;
	}

	#endregion Methods
}
