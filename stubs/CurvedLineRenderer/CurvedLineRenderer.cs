// Stand-in for the curved line renderer asset (global namespace: CurvedLineRenderer): each update it takes the
// positions of its child CurvedLinePoint components (the project holds that class, so they are found by type
// name), and when they moved, sets its LineRenderer to a smooth curve through them (Catmull-Rom, one vertex
// about every lineSegmentSize) with its line width.
using System.Collections.Generic;
using UnityEngine;

[RequireComponent(typeof(LineRenderer))]
public class CurvedLineRenderer : MonoBehaviour
{
    public float lineSegmentSize = 0.15f;
    public float lineWidth = 0.1f;

    Vector3[] linePositions = new Vector3[0];
    Vector3[] linePositionsOld = new Vector3[0];

    public void Update()
    {
        GetPoints();
        SetPointsToLine();
    }

    /// <summary>The world positions of the CurvedLinePoint children, in hierarchy order.</summary>
    void GetPoints()
    {
        var points = new List<Vector3>();
        foreach (var behaviour in GetComponentsInChildren<MonoBehaviour>())
            if (behaviour.GetType().Name == "CurvedLinePoint") points.Add(behaviour.transform.position);
        linePositions = points.ToArray();
    }

    void SetPointsToLine()
    {
        bool moved = linePositionsOld.Length != linePositions.Length;
        for (int i = 0; !moved && i < linePositions.Length; i++)
            if (linePositions[i] != linePositionsOld[i]) moved = true;
        if (!moved) return;

        var line = GetComponent<LineRenderer>();
        Vector3[] smoothed = Smooth(linePositions, lineSegmentSize);
        line.positionCount = smoothed.Length;
        line.SetPositions(smoothed);
        line.startWidth = lineWidth;
        line.endWidth = lineWidth;
        linePositionsOld = (Vector3[])linePositions.Clone();
    }

    /// <summary>A Catmull-Rom curve through the points, cut into segments of about segmentSize.</summary>
    static Vector3[] Smooth(Vector3[] points, float segmentSize)
    {
        if (points.Length < 3 || segmentSize <= 0f) return (Vector3[])points.Clone();
        var result = new List<Vector3>();
        for (int i = 0; i < points.Length - 1; i++)
        {
            Vector3 p0 = points[Mathf.Max(i - 1, 0)], p1 = points[i], p2 = points[i + 1], p3 = points[Mathf.Min(i + 2, points.Length - 1)];
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(p1, p2) / segmentSize));
            for (int s = 0; s < steps; s++)
            {
                float t = s / (float)steps, t2 = t * t, t3 = t2 * t;
                result.Add(0.5f * (2f * p1 + (p2 - p0) * t + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2 + (3f * p1 - p0 - 3f * p2 + p3) * t3));
            }
        }
        result.Add(points[points.Length - 1]);
        return result.ToArray();
    }
}
