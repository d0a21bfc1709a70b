// Stand-in for Unity's UnityEngine.Animator and ParticleSystem: plain holders. An animator keeps the parameters
// set on it (no state machine or clips run); a particle system keeps its main-module settings (no particles
// are simulated or drawn, so Play and Stop change nothing to see).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        readonly Dictionary<string, object> m_Parameters = new Dictionary<string, object>();
        readonly HashSet<string> m_Triggers = new HashSet<string>();

        public void SetBool(string name, bool value) => m_Parameters[name] = value;
        public void SetInteger(string name, int value) => m_Parameters[name] = value;
        /// <summary>Sets a trigger; with no state machine to consume it, it stays set.</summary>
        public void SetTrigger(string name) => m_Triggers.Add(name);
    }

    public sealed class ParticleSystem : Component
    {
        float m_StartLifetime = 5f;
        float m_Duration = 5f;

        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        /// <summary>The main module: like Unity's, a view whose settings write through to the system.</summary>
        public struct MainModule
        {
            readonly ParticleSystem m_System;
            internal MainModule(ParticleSystem system) { m_System = system; }
            public MinMaxCurve startLifetime { get => m_System.m_StartLifetime; set => m_System.m_StartLifetime = value.constant; }
            public float duration { get => m_System.m_Duration; set => m_System.m_Duration = value; }
        }

        public MainModule main => new MainModule(this);

        public void Play() { }
        public void Stop() { }
        /// <summary>Removes the live particles: none are simulated, so there are none to remove.</summary>
        public void Clear() { }
    }
}
