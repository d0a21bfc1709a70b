using System.Collections.Generic;
using UnityEngine;

public class LineSmoother : MonoBehaviour
{
    /// <summary>
    /// Creates a series of Vectors along the points from the input based on step size
    /// </summary>
    /// <param name="inputPoints">Main points</param>
    /// <param name="segmentSize">Step size</param>
    /// <returns></returns>
    public static Vector3[] SmoothLine(Vector3[] inputPoints, float segmentSize)
    {
        //create animation curves for each axis
        AnimationCurve XAnimationCurve = new AnimationCurve();
        AnimationCurve YAnimationCurve = new AnimationCurve();
        AnimationCurve ZAnimationCurve = new AnimationCurve();



        // Point i is keyed at time i, so the curve between points k and k+1 runs over times k to
        // k+1.
        Keyframe[] frame_X = new Keyframe[inputPoints.Length];
        Keyframe[] frame_Y = new Keyframe[inputPoints.Length];
        Keyframe[] frame_Z = new Keyframe[inputPoints.Length];
        for (int i = 0; i < inputPoints.Length; i++)
        {
            frame_X[i] = new Keyframe(i, inputPoints[i].x);
            frame_Y[i] = new Keyframe(i, inputPoints[i].y);
            frame_Z[i] = new Keyframe(i, inputPoints[i].z);
        }

        //apply keyframes
        XAnimationCurve.keys = frame_X;
        YAnimationCurve.keys = frame_Y;
        ZAnimationCurve.keys = frame_Z;


        // Smoothing every key's tangents lets the curves pass through each point without sharp
        // corners.
        for (int i = 0; i < inputPoints.Length; i++)
        {
            //smooth tangents
            XAnimationCurve.SmoothTangents(i, 0.0f);
            YAnimationCurve.SmoothTangents(i, 0.0f);
            ZAnimationCurve.SmoothTangents(i, 0.0f);
        }


        List<Vector3> curvePoints = new List<Vector3>();

        for (int index = 0; index < inputPoints.Length; index++)
        {
            // Every input point is kept, so the output starts and ends on the input's ends. An
            // empty input gives an empty array.
            curvePoints.Add(inputPoints[index]);

            // Example: points 1.0 apart with segmentSize 0.25 give steps 4, adding 3 points at
            // index+0.25, +0.5 and +0.75. Gaps shorter than two segments add nothing in between.
            if (index + 1 < inputPoints.Length)
            {
                //the number of segments between two points
                int steps = (int)(Vector3.Distance(inputPoints[index], inputPoints[index + 1]) / segmentSize);

                //total number of points is steps * (inputPoints - 1)

                for (int i = 1; i < steps; i++)
                {
                    float increment = ((float)i / (float)steps) + index;

                    Vector3 tempPoint = new Vector3(XAnimationCurve.Evaluate(increment),
                                                    YAnimationCurve.Evaluate(increment),
                                                    ZAnimationCurve.Evaluate(increment));
                    curvePoints.Add(tempPoint);
                }
            }
        }

        return curvePoints.ToArray();
    }

}
