using UnityEngine;

/// <summary>
/// Floating-point geometry for rendering, picking and the GUI (the simulation uses FixedMath).
/// </summary>
public static class COMath
{
	/// <summary>
	/// The point at t (0..1) on the cubic Bezier curve a, b, c, d.
	/// </summary>
	public static Vector3 BezierPosition(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
	{
		Vector3 ab = Vector3.Lerp(a, b, t);
		Vector3 bc = Vector3.Lerp(b, c, t);
		Vector3 cd = Vector3.Lerp(c, d, t);
		return Vector3.Lerp(Vector3.Lerp(ab, bc, t), Vector3.Lerp(bc, cd, t), t);
	}

	/// <summary>
	/// The direction of the curve at t: a third of the derivative, as FixedMath.BezierTangent3D.
	/// </summary>
	public static Vector3 BezierTangent(Vector3 a, Vector3 b, Vector3 c, Vector3 d, float t)
	{
		Vector3 ab = Vector3.Lerp(a, b, t);
		Vector3 bc = Vector3.Lerp(b, c, t);
		Vector3 cd = Vector3.Lerp(c, d, t);
		return Vector3.Lerp(bc, cd, t) - Vector3.Lerp(ab, bc, t);
	}

	/// <summary>
	/// Squared distance from the origin to the segment that runs from delta to delta + segment.
	/// </summary>
	public static float DistanceFromSegmentSq(Vector3 segment, Vector3 delta)
	{
		float lengthSq = Vector3.Dot(segment, segment);
		float t = 0f;
		if (lengthSq > 0f)
		{
			t = Mathf.Clamp01(-Vector3.Dot(segment, delta) / lengthSq);
		}
		Vector3 nearest = delta + segment * t;
		return Vector3.Dot(nearest, nearest);
	}

	/// <summary>
	/// Where the line from P along dirA meets the line from Q along dirB on the ground plane (delta
	/// = P - Q): P + dirA * distanceA = Q + dirB * distanceB. False for parallel lines.
	/// </summary>
	public static bool LineIntersect2D(Vector3 dirA, Vector3 dirB, Vector3 delta, out float distanceA, out float distanceB)
	{
		float den = dirA.x * dirB.z - dirA.z * dirB.x;
		if (den == 0f)
		{
			distanceA = 0f;
			distanceB = 0f;
			return false;
		}
		distanceA = (dirB.x * delta.z - dirB.z * delta.x) / den;
		distanceB = (dirA.x * delta.z - dirA.z * delta.x) / den;
		return true;
	}

	/// <summary>
	/// The ray distance (in direction lengths) to the parallelogram spanned by edgeA and edgeB from
	/// its corner, with the ray origin given relative to that corner; -1 when the ray misses.
	/// </summary>
	public static float LineRectIntersect3D(Vector3 edgeA, Vector3 edgeB, Vector3 origin, Vector3 direction)
	{
		Vector3 normal = Vector3.Cross(edgeA, edgeB);
		float den = Vector3.Dot(direction, normal);
		float normalSq = Vector3.Dot(normal, normal);
		if (den == 0f || normalSq == 0f)
		{
			return -1f;
		}
		float t = -Vector3.Dot(origin, normal) / den;
		Vector3 hit = origin + direction * t;
		float a = Vector3.Dot(Vector3.Cross(hit, edgeB), normal) / normalSq;
		float b = Vector3.Dot(Vector3.Cross(edgeA, hit), normal) / normalSq;
		if (a < 0f || a > 1f || b < 0f || b > 1f)
		{
			return -1f;
		}
		return t;
	}

	/// <summary>
	/// The nearest ray distance to the quad with corners 0, a, c, b (a and b next to the corner, c
	/// across from it), tested as two triangles; -1 when the ray misses.
	/// </summary>
	public static float LineQuadIntersect3D(Vector3 a, Vector3 b, Vector3 c, Vector3 origin, Vector3 direction)
	{
		float t1 = LineTriangleIntersect3D(a, c, origin, direction);
		float t2 = LineTriangleIntersect3D(c, b, origin, direction);
		if (t1 < 0f)
		{
			return t2;
		}
		if (t2 < 0f)
		{
			return t1;
		}
		return Mathf.Min(t1, t2);
	}

	/// <summary>
	/// Ray against the triangle 0, a, b; -1 when it misses or the hit lies behind the origin.
	/// </summary>
	private static float LineTriangleIntersect3D(Vector3 a, Vector3 b, Vector3 origin, Vector3 direction)
	{
		Vector3 p = Vector3.Cross(direction, b);
		float det = Vector3.Dot(a, p);
		if (det == 0f)
		{
			return -1f;
		}
		float inv = 1f / det;
		float u = Vector3.Dot(origin, p) * inv;
		if (u < 0f || u > 1f)
		{
			return -1f;
		}
		Vector3 q = Vector3.Cross(origin, a);
		float v = Vector3.Dot(direction, q) * inv;
		if (v < 0f || u + v > 1f)
		{
			return -1f;
		}
		float t = Vector3.Dot(b, q) * inv;
		return (t >= 0f) ? t : -1f;
	}

	public static Rect LerpRect(Rect a, Rect b, float t)
	{
		return new Rect(Mathf.Lerp(a.x, b.x, t), Mathf.Lerp(a.y, b.y, t), Mathf.Lerp(a.width, b.width, t), Mathf.Lerp(a.height, b.height, t));
	}

	/// <summary>
	/// Maps value from fromMin..fromMax onto toMin..toMax, clamped to that range.
	/// </summary>
	public static float RemapClamp(float value, float fromMin, float fromMax, float toMin, float toMax)
	{
		float t = (fromMax != fromMin) ? Mathf.Clamp01((value - fromMin) / (fromMax - fromMin)) : 0f;
		return toMin + (toMax - toMin) * t;
	}
}
