/*
 * Evaluates a cubic Bezier curve from four control points and estimates its length by summing
 * straight segments between evenly spaced samples.
 */
using UnityEngine;

public class BezierCurveData
{
    public Vector3[] points;

    public Vector3 GetPoint(float t)
    {
        float tMinusOne = 1 - t;
        float tMinusOneSquared = tMinusOne * tMinusOne;
        float tMinusOneCubed = tMinusOneSquared * tMinusOne;

        float tSquared = t * t;
        float tCubed = tSquared * t;

        return (tMinusOneCubed * points[0]) +
            (3 * tMinusOneSquared * t * points[1]) +
            (3 * tMinusOne * tSquared * points[2]) +
            (tCubed * points[3]);
    }

    public float GetApproximateLength(int granularity)
    {
        float length = 0;
        Vector3 prevPoint = points[0];
        // Granularity 4 samples t = 0.25, 0.5, 0.75 and 1 and adds four chord lengths; zero or
        // less skips the loop and returns 0.
        for (int i = 1; i <= granularity; i++)
        {
            Vector3 newPoint = GetPoint((1f / granularity) * i);
            length += Vector3.Distance(prevPoint, newPoint);
            prevPoint = newPoint;
        }
        return length;
    }

}
