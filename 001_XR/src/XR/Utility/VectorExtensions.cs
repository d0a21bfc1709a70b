/*
 * Vector3 helpers for text formatting, approximate comparison, and converting positions and Euler
 * rotations between world space and the local space of the XR origin or the component manager.
 * When the needed transform or singleton is missing, each conversion returns its input unchanged,
 * so the caller receives the value as it was passed in.
 */
using XR.General;
using XR.ProductionLayout;
using System.Globalization;
using UnityEngine;

namespace XR.Utility
{

	public static class VectorExtensions
	{
		/// <summary>
		/// Writes the rotation matrix of the Euler angles row by row as nine comma-separated
		/// numbers, using a '.' decimal point and up to six decimals without trailing zeros;
		/// (0,0,0) gives "1,0,0,0,1,0,0,0,1".
		/// </summary>
		public static string ToMatrix(this Vector3 euler)
		{
			var matrix = Matrix4x4.Rotate(Quaternion.Euler(euler));

			return $"{matrix.m00.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m01.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m02.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m10.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m11.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m12.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m20.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m21.ToString("0.######", CultureInfo.InvariantCulture)}," +
				   $"{matrix.m22.ToString("0.######", CultureInfo.InvariantCulture)}";
		}

		/// <summary>
		/// For example, (1.5, -2, 0.25) gives "1.5,-2,0.25".
		/// </summary>
		public static string ToFullString(this Vector3 vector)
		{
			return vector.x.ToString("0.######", CultureInfo.InvariantCulture) + "," +
			   vector.y.ToString("0.######", CultureInfo.InvariantCulture) + "," +
			   vector.z.ToString("0.######", CultureInfo.InvariantCulture);
		}

		public static string ToDisplayString(this Vector3 vector, int decimalPlaces)
		{
			// "F" without a precision uses NumberDecimalDigits, so 2 places with (1, 2.5, -3)
			// gives "X: 1.00, Y: 2.50, Z: -3.00".
			var numberFormatInfo = new NumberFormatInfo();
			numberFormatInfo.NumberDecimalDigits = decimalPlaces;

			return string.Format(numberFormatInfo, "X: {0:F}, Y: {1:F}, Z: {2:F}", vector.x, vector.y, vector.z);
		}
		
		public static Vector3 Abs(this Vector3 vector)
		{
			return new Vector3(Mathf.Abs(vector.x), Mathf.Abs(vector.y), Mathf.Abs(vector.z));
		}

		/// <summary>
		/// Compares the sum of absolute differences, not each axis: differences of 0.004 on every
		/// axis sum to 0.012, so the result is false.
		/// </summary>
		public static bool IsCloseTo(this Vector3 vectorA, Vector3 vectorB)
		{
			return Mathf.Abs(vectorA.x - vectorB.x)
				   + Mathf.Abs(vectorA.y - vectorB.y)
				   + Mathf.Abs(vectorA.z - vectorB.z) < 0.01f;
		}

		public static Vector3 ToXRSpace(this Vector3 position)
		{
			if (XROriginManager.Transform != null)
			{
				// InverseTransformPoint undoes the origin's position, rotation and scale.
				return XROriginManager.Transform.InverseTransformPoint(position);
			}
			else
			{
				return position;
			}
		}
		
		public static Vector3 ToWorldSpace(this Vector3 positionXR)
		{
			if (XROriginManager.Transform != null)
			{
				return XROriginManager.Transform.TransformPoint(positionXR);
			}
			else
			{
				return positionXR;
			}
		}

		public static Vector3 ToComponentSpace(this Vector3 position)
		{
			if (BaseComponentManagerBase.Instance != null)
			{
				return BaseComponentManagerBase.Instance.transform.InverseTransformPoint(position);
			}
			else
			{
				return position;
			}
		}

		public static Vector3 CompToWorldSpace(this Vector3 positionCompSpace)
		{
			if (BaseComponentManagerBase.Instance != null)
			{
				return BaseComponentManagerBase.Instance.transform.TransformPoint(positionCompSpace);
			}
			else
			{
				return positionCompSpace;
			}
		}
		
		public static Vector3 RotationToXRSpace(this Vector3 eulerWorld)
		{
			if (XROriginManager.Transform != null)
			{
				// Uses rotation only. eulerAngles returns values in 0-360, so an input of -90
				// comes back as 270.
				return (Quaternion.Inverse(XROriginManager.Transform.rotation) * Quaternion.Euler(eulerWorld)).eulerAngles;
			}
			else
			{
				return eulerWorld;
			}
		}
		
		public static Vector3 RotationToWorldSpace(this Vector3 eulerXR)
		{
			if (XROriginManager.Transform != null)
			{
				return (XROriginManager.Transform.rotation * Quaternion.Euler(eulerXR)).eulerAngles;
			}
			else
			{
				return eulerXR;
			}
		}
	}
}
