// Stand-in for the Meta XR SDK's telemetry (Meta.XR.Telemetry: UnifiedEventData, TelemetryProductType). An
// event keeps its name, product type, essential flag and the fields set on it; Send hands it on as the SDK
// does, here by writing it to the log (UnityEngine.Debug.Log), since Meta's telemetry service is not reached.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Meta.XR.Telemetry
{
    public enum TelemetryProductType
    {
        Unknown = 0,
        AgentBridge
    }

    public class UnifiedEventData
    {
        readonly Dictionary<string, string> m_Fields = new Dictionary<string, string>();

        public UnifiedEventData(string eventName)
        {
            this.eventName = eventName;
        }

        public string eventName { get; }
        public TelemetryProductType productType { get; set; }
        /// <summary>Essential events are sent even when optional telemetry is not consented to.</summary>
        public bool isEssential { get; set; }

        public UnifiedEventData SetMetadata(string key, string value)
        {
            m_Fields[key] = value ?? "";
            return this;
        }

        public void Send()
        {
            var line = new StringBuilder("[Telemetry] ");
            line.Append(eventName).Append(" product=").Append(productType).Append(" essential=").Append(isEssential ? "true" : "false");
            foreach (var field in m_Fields) line.Append(' ').Append(field.Key).Append('=').Append(field.Value);
            Debug.Log(line.ToString());
        }
    }
}
