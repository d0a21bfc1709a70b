using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// A library of extension methods to the C# Float struct.
    /// </summary>
    public static class FloatExtensions
    {
        /// <summary>
        /// Maps a value that is within a specific actual range to its value in an expected range
        /// </summary>
        public static float Remap(this float value, float inputMin, float inputMax, float outputMin, float outputMax)
        {
            // The mapping is linear and unclamped: mapping 5 from 0..10 to 0..100 gives 50, and 15
            // gives 150. Equal inputMin and inputMax divide by zero and give infinity or NaN.
            return (value - inputMin) / (inputMax - inputMin) * (outputMax - outputMin) + outputMin;
        }

        /// <summary>
        /// Converts a rotation around the y axis into the XR rotation space and returns its y angle.
        /// </summary>
        public static float ToXRYRotation(this float yAngle)
        {
            // Only the y angle goes in and only the y angle comes back.
            return new Vector3(0f, yAngle, 0f).RotationToXRSpace().y;
        }
    }
}
