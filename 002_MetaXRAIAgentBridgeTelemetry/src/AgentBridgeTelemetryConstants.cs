/*
 * Holds the fixed string keys that name AgentBridge telemetry events and the annotations they
 * carry.
 */
namespace Meta.XR.AI.AgentBridge.Telemetry
{
    internal static class AgentBridgeTelemetryConstants
    {
        /// <summary>
        /// Keys for the named fields attached to an event.
        /// </summary>
        internal static class AnnotationType
        {
            public const string SessionId = "session_id";
            public const string ServiceType = "service_type";
            public const string ImageCount = "image_count";
            public const string Duration = "duration";
            public const string Success = "success";
            public const string CallerId = "caller_id";
        }

        /// <summary>
        /// Event names for a prompt being sent and for a prompt completing.
        /// </summary>
        internal static class FalcoEventName
        {
            public const string PromptSent = "agent_bridge_prompt_sent";
            public const string PromptCompleted = "agent_bridge_prompt_completed";
        }
    }
}
