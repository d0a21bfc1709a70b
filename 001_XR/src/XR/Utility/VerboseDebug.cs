/*
 * Forwards log messages to Unity's logger only while a static verbose flag is on; the flag starts
 * off, is switched by SetVerboseMode, and messages are dropped while it is off.
 */
using UnityEngine;

namespace XR.Utility
{
	public static class VerboseDebug
	{
		private static bool _isVerbose;

		public static void SetVerboseMode(bool isVerbose)
		{
			_isVerbose = isVerbose;
		}
		
		public static void Log(string message, LogType logType = LogType.Log)
		{
			if (_isVerbose == true)
			{
				Debug.unityLogger.Log(logType, message);
			}
		}
	}
}
