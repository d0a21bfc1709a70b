using UnityEngine;

namespace XR.Utility
{
    /// <summary>
    /// A library of extension methods to the RectTransform class
    /// </summary>
    public static class RectTransformExtensions
    {
        /// <summary>
        /// Get the highest and lowest yPos on the element taking into account the pivot and rotation for the result.
        /// </summary>
        public static void GetWorldSpaceYPosExtremes(this RectTransform rt, out float minYHeight, out float maxYHeight)
        {
            // A null transform yields 0 for both bounds.
            if (rt == null)
            {
                minYHeight = 0f;
                maxYHeight = 0f;
                return;
            }

            // GetWorldCorners fills exactly four corners. All four are compared because rotation
            // can put any corner highest or lowest.
            Vector3[] corners = new Vector3[4];
            rt.GetWorldCorners(corners);

            minYHeight = corners[0].y;
            maxYHeight = corners[0].y;
            for (var i = 1; i < corners.Length; i++)
            {
                minYHeight = Mathf.Min(corners[i].y, minYHeight);
                maxYHeight = Mathf.Max(corners[i].y, maxYHeight);
            }
        }
    }
}
