/*
 * Sends a telemetry event and reads back what it wrote to Unity's log. The type is loaded by its
 * assembly-qualified name and its public static SendEvent is called through reflection. Constant
 * reads the event-name and annotation-key strings from nested classes the same way, so the tests
 * never hard-code them. CaptureLog records every log message raised while the action runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Meta.XR.Telemetry;
using UnityEngine;
using Xunit;

namespace XR.Tests.SolreliaFeatures
{
    /// <summary>Part 002 sends an AgentBridge telemetry event; the Meta telemetry stand-in writes it to the log.</summary>
    public class TelemetryTests : EngineTest
    {
        // The class is internal to part 002, which lets only its example see it: the test reaches it by name.
        static void SendEvent(string name, Action<UnifiedEventData> configure, bool isEssential)
        {
            // Passing true makes a type that can't be resolved fail at once with an exception,
            // rather than as a null dereference on the next line.
            var type = Type.GetType("Meta.XR.AI.AgentBridge.Telemetry.AgentBridgeTelemetry, AgentBridgeTelemetry", true);
            // The target is null because the method is static; anything it throws arrives wrapped
            // in TargetInvocationException.
            type.GetMethod("SendEvent", BindingFlags.Public | BindingFlags.Static).Invoke(null, new object[] { name, configure, isEssential });
        }

        static string Constant(string nested, string name)
        {
            // The "+" is the CLR's separator between an outer type and a nested type in a type
            // name.
            var type = Type.GetType("Meta.XR.AI.AgentBridge.Telemetry.AgentBridgeTelemetryConstants+" + nested + ", AgentBridgeTelemetry", true);
            return (string)type.GetField(name).GetValue(null);
        }

        static List<string> CaptureLog(Action action)
        {
            var lines = new List<string>();
            // Only the message text is kept; the stack trace and the log type are dropped.
            Application.LogCallback capture = (condition, stack, type) => lines.Add(condition);
            Application.logMessageReceived += capture;
            // The finally removes the handler even when the action throws, so later tests don't
            // collect into this list.
            try { action(); }
            finally { Application.logMessageReceived -= capture; }
            return lines;
        }

        [Fact]
        public void SendEvent_TagsTheEventAsAgentBridgeAndSendsItWithItsFields()
        {
            string eventName = Constant("FalcoEventName", "PromptSent");
            string sessionKey = Constant("AnnotationType", "SessionId");

            var log = CaptureLog(() => SendEvent(eventName, e => e.SetMetadata(sessionKey, "s-42"), true));

            Assert.Contains("[Telemetry] agent_bridge_prompt_sent product=AgentBridge essential=true session_id=s-42", log);
        }

        [Fact]
        public void SendEvent_AConfigureThatThrowsIsSwallowedAndNothingIsSent_AndConfigureRunsAfterTheTagging()
        {
            // If SendEvent let the exception escape, CaptureLog would rethrow it and the test
            // would fail, so this also checks that the exception is swallowed.
            var thrown = CaptureLog(() => SendEvent("agent_bridge_prompt_completed", e => throw new InvalidOperationException("bad"), false));
            Assert.DoesNotContain(thrown, l => l.StartsWith("[Telemetry]"));

            // Configure sets the opposite of what was passed; seeing its values in the log shows
            // that it runs after the event is tagged.
            var overridden = CaptureLog(() => SendEvent("agent_bridge_prompt_completed", e => { e.isEssential = true; e.productType = TelemetryProductType.Unknown; }, false));
            Assert.Contains("[Telemetry] agent_bridge_prompt_completed product=Unknown essential=true", overridden);
        }
    }
}
