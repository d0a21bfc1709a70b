/*
 * Builds a telemetry event tagged with the AgentBridge product type, lets the caller fill it in
 * through a callback, then sends it, swallowing any exception along the way.
 */
using System;

using Meta.XR.Telemetry;

namespace Meta.XR.AI.AgentBridge.Telemetry
{
    internal static class AgentBridgeTelemetry
    {
        public static UnifiedEventData AddAgentBridgeContext(this UnifiedEventData eventData)
        {
            eventData.productType = TelemetryProductType.AgentBridge;
            return eventData;
        }

        public static void SendEvent(string eventName, Action<UnifiedEventData> configureEvent = null,
            bool isEssential = false)
        {
            try
            {
                var sessionId = Guid.NewGuid().ToString();
                var unifiedTelemetryEventData = new UnifiedEventData(eventName)
                {
                    isEssential = isEssential,
                }.AddAgentBridgeContext();
                // Runs after the product type is set and before sending, so the callback's fields
                // go out with the event, and it can also overwrite the tag.
                configureEvent?.Invoke(unifiedTelemetryEventData);

                unifiedTelemetryEventData.Send();
            }
            catch
            {
                // Do not throw an exception during telemetry collection
            }
        }
    }
}
