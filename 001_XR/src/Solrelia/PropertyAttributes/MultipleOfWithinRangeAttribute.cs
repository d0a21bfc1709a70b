using UnityEngine;

namespace Solrelia.Editor.PropertyAttributes
{
    /// <summary>
    /// Marks a float field whose value is a multiple of Multiple between Min and Max (for example
    /// steps of 10 from 0 to 150). Constrain gives the allowed value nearest to any value.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class MultipleOfWithinRangeAttribute : PropertyAttribute
    {
        public float Multiple { get; }
        public float Min { get; }
        public float Max { get; }

        public MultipleOfWithinRangeAttribute(float multiple, float min, float max)
        {
            Multiple = multiple;
            Min = Mathf.Min(min, max);
            Max = Mathf.Max(min, max);
        }

        /// <summary>
        /// The value clamped to Min..Max and rounded to the nearest multiple of Multiple inside it.
        /// </summary>
        public float Constrain(float value)
        {
            float clamped = Mathf.Clamp(value, Min, Max);
            if (Multiple <= 0f)
            {
                return clamped;
            }

            float snapped = Mathf.Round(clamped / Multiple) * Multiple;
            if (snapped > Max) snapped -= Multiple;
            if (snapped < Min) snapped += Multiple;
            return Mathf.Clamp(snapped, Min, Max);
        }
    }
}
