/*
 * Fetches BaseMachineID's ID on first call and caches it, unless it is null.
 */
using Microsoft.Win32;

namespace XR.General
{
	public static class MachineID
	{
		private static string _id;
		
		public static string GetID()
		{
			if (_id == null)
			{
				_id = BaseMachineID.GetID();
			}

			return _id;
		}
	}
}
