/*
 * Editor-creatable asset holding one text string, empty by default.
 */
using System;
using UnityEngine;

namespace XR.General
{
	[CreateAssetMenu]
	public class VersionExtraSO : ScriptableObject
	{
		public string text = String.Empty;
	}
}
