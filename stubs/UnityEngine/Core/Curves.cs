// Stand-in for Unity's UnityEngine.AnimationCurve, Keyframe and Gradient: they keep their keys and evaluate them.
using System;
using System.Linq;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    [Serializable]
    public class AnimationCurve
    {
        /// <summary>
        /// In this stub keys is a plain public field, so writing curve.keys[i] changes the curve
        /// itself. In Unity keys is a property whose getter returns a copy, so such an element
        /// write is lost unless the array is assigned back.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve() { keys = new Keyframe[0]; }
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        public int length => keys.Length;

        /// <summary>Gives the key one tangent from the slopes to its neighbours: weight 0 averages them, -1 and 1 take the next or the previous.</summary>
        public void SmoothTangents(int index, float weight)
        {
            if (index < 0 || index >= keys.Length) return;
            var key = keys[index];
            bool hasPrev = index > 0, hasNext = index < keys.Length - 1;
            float m1 = hasPrev ? Slope(keys[index - 1], key) : 0f;
            float m2 = hasNext ? Slope(key, keys[index + 1]) : 0f;
            float tangent = hasPrev && hasNext ? (1f + weight) * 0.5f * m1 + (1f - weight) * 0.5f * m2 : hasPrev ? m1 : m2;
            key.inTangent = key.outTangent = tangent;
            keys[index] = key;
        }
        static float Slope(Keyframe a, Keyframe b) => b.time - a.time == 0f ? 0f : (b.value - a.value) / (b.time - a.time);

        /// <summary>Cubic Hermite interpolation between the keys around the time, clamped at the ends.</summary>
        public float Evaluate(float time)
        {
            if (keys.Length == 0) return 0f;
            if (time <= keys[0].time) return keys[0].value;
            if (time >= keys[keys.Length - 1].time) return keys[keys.Length - 1].value;
            int i = 0;
            while (keys[i + 1].time < time) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time;
            float t = (time - a.time) / dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * dt * a.outTangent
                 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * dt * b.inTangent;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        /// <summary>
        /// Both getters here hand out the stored array itself, so changing an element alters the
        /// gradient. Unity's getters return a copy, so only assigning the array back takes effect
        /// there.
        /// </summary>
        public GradientColorKey[] colorKeys { get => m_ColorKeys; set => m_ColorKeys = value.OrderBy(k => k.time).ToArray(); }
        public GradientAlphaKey[] alphaKeys { get => m_AlphaKeys; set => m_AlphaKeys = value.OrderBy(k => k.time).ToArray(); }
    }
}
