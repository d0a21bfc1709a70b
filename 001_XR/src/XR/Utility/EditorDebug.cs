/*
 * Each method carries Conditional("UNITY_EDITOR"), so calls to it are compiled away unless that
 * symbol is defined. Log can wrap the text in a rich-text color tag whose name comes from
 * HighlightColour, then passes it to Unity's logger with the chosen log type, and LogException
 * forwards to Unity's exception logging.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace XR.Utility
{
    public static class EditorDebug
    {
        private static readonly string[] LogColourLight = { "blue", "brown", "fuchsia", "magenta", "maroon", "navy", "olive", "purple", "red", "teal" };
        private static readonly string[] LogColourDark = { "cyan", "green", "lightblue", "lime", "olive", "yellow" };

        private static string HighlightColour(int value)
        {
            return string.Empty;
        }

        [Conditional("UNITY_EDITOR")]
        public static void Log(string message, int highlightColour = -1, LogType logType = LogType.Log)
        {
            // Any negative value, including the default of -1, leaves the message unwrapped.
            if (highlightColour >= 0)
            {
                message = $"<color={HighlightColour(highlightColour)}>{message}</color>";
            }
            Debug.unityLogger.Log(logType, message);
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogWarning(string logText)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogError(string logText)
        {
        }

        [Conditional("UNITY_EDITOR")]
        public static void LogException(Exception ex)
        {
            Debug.LogException(ex);
        }
    }
}
