// The example of part 002: sends one AgentBridge event with a session annotation through SendEvent, as the
// SDK's own code does; the Meta telemetry stand-in (stubs/MetaXRTelemetry) writes the sent event to the log,
// which the engine stand-in prints on the console.
using System;
using Meta.XR.AI.AgentBridge.Telemetry;

static class Program
{
    static void Main()
    {
        AgentBridgeTelemetry.SendEvent(AgentBridgeTelemetryConstants.FalcoEventName.PromptSent,
            e => e.SetMetadata(AgentBridgeTelemetryConstants.AnnotationType.SessionId, Guid.NewGuid().ToString()));
    }
}
