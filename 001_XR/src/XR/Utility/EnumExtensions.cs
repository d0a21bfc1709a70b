using System;

namespace XR.Utility
{
    /// <summary>
    /// A library of extension methods to enumerator objects
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Determine if it is the system type flags enum and if this specific value has the flag.
        /// </summary>
        public static bool HasFlag(this Enum variable, Enum flag)
        {
            // A null flag or a flag of a different enum type returns false rather than throwing.
            if (flag == null || variable.GetType() != flag.GetType())
            {
                return false;
            }

            // Both values go through Convert.ToUInt32, which throws OverflowException for negative
            // or out-of-range underlying values.
            uint value = Convert.ToUInt32(flag);

            // A zero flag always matches, since x & 0 == 0.
            return (Convert.ToUInt32(variable) & value) == value;
        }

        /// <summary>
        /// Get the next enumerator value, looping back to the start if is was the last value
        /// </summary>
        public static T NextEnumValue<T>(this T src) where T : Enum
        {
            // Values come back sorted by underlying value, and the last one wraps to the first. A
            // value that is not defined gives index -1 + 1 = 0, so it also returns the first
            // value.
            T[] values = (T[])Enum.GetValues(src.GetType());
            int index = Array.IndexOf(values, src) + 1;

            if(values.Length != index)
            {
                return values[index];
            }
            return values[0];
        }
    }
}
