using UnityEngine;

namespace XR.General
{
	/// <summary>
	/// Manages licensing systems for users and devices, offering interfaces for elements to communicate its usage
	/// </summary>
	public class LicensingManager : BaseLicensingManager
	{ }
}
