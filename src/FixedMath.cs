using System;
using UnityEngine;

/// <summary>
/// Deterministic fixed-point math for the simulation and the lockstep multiplayer. Positions and
/// lengths are ints with ONE (1024) units to the metre, angles run 0..65535 for a full turn (0 faces
/// +z, 16384 faces +x, as Quaternion.AngleAxis turns them), Bezier parameters run 0..32768 and
/// random numbers come from a 64-bit seed that the caller keeps. Everything that feeds the
/// simulation is computed with integers only, so every machine reaches the same state.
/// </summary>
public static class FixedMath
{
	public const int ONE = 1024;

	/// <summary>
	/// sin over a quarter turn (0..16384) in 16.16 fixed point; the other quarters are mirrored.
	/// </summary>
	private static int[] s_sinTable = CreateSinTable();

	/// <summary>
	/// Builds the table from the Taylor series in 2.30 fixed point, so no floating-point library
	/// call can make two machines disagree.
	/// </summary>
	private static int[] CreateSinTable()
	{
		const long halfPi = 1686629713L; // pi / 2 in 2.30
		int[] table = new int[16385];
		for (int i = 0; i <= 16384; i++)
		{
			long x = halfPi * i / 16384;
			long x2 = x * x >> 30;
			long term = x;
			long sum = x;
			for (int n = 1; n <= 8; n++)
			{
				term = -(term * x2 >> 30) / ((2 * n) * (2 * n + 1));
				sum += term;
			}
			table[i] = (int)((sum + (1 << 13)) >> 14);
		}
		return table;
	}

	private static int SinQ16(int angle)
	{
		angle &= 65535;
		if (angle < 16384)
		{
			return s_sinTable[angle];
		}
		if (angle < 32768)
		{
			return s_sinTable[32768 - angle];
		}
		if (angle < 49152)
		{
			return -s_sinTable[angle - 32768];
		}
		return -s_sinTable[65536 - angle];
	}

	public static float FixedToFloat(int value)
	{
		return value * (1f / ONE);
	}

	public static int FloatToFixed(float value)
	{
		return (int)Math.Floor(value * ONE + 0.5f);
	}

	/// <summary>
	/// radius * sin(angle), rounded.
	/// </summary>
	public static int Sin(int angle, int radius)
	{
		return (int)((long)radius * SinQ16(angle) + 32768 >> 16);
	}

	/// <summary>
	/// radius * cos(angle), rounded.
	/// </summary>
	public static int Cos(int angle, int radius)
	{
		return (int)((long)radius * SinQ16(angle + 16384) + 32768 >> 16);
	}

	/// <summary>
	/// The angle (0..65535) of a direction, the inverse of (Sin(angle), Cos(angle)) as (x, z); a
	/// zero vector gives 0.
	/// </summary>
	public static int Atan2(FixedVector2D v)
	{
		long ax = v.x < 0 ? -(long)v.x : v.x;
		long az = v.z < 0 ? -(long)v.z : v.z;
		if (ax == 0 && az == 0)
		{
			return 0;
		}
		int angle = (ax <= az) ? AtanOctant(ax, az) : 16384 - AtanOctant(az, ax);
		if (v.z < 0)
		{
			angle = 32768 - angle;
		}
		if (v.x < 0)
		{
			angle = 65536 - angle;
		}
		return angle & 65535;
	}

	/// <summary>
	/// The largest angle 0..8192 whose tangent is at most minor / major (minor &lt;= major), found
	/// by a binary search in the sine table.
	/// </summary>
	private static int AtanOctant(long minor, long major)
	{
		int low = 0;
		int high = 8192;
		while (low < high)
		{
			int mid = (low + high + 1) >> 1;
			if (s_sinTable[mid] * major <= s_sinTable[16384 - mid] * minor)
			{
				low = mid;
			}
			else
			{
				high = mid - 1;
			}
		}
		return low;
	}

	/// <summary>
	/// Integer square root, rounded down; 0 for values below 1.
	/// </summary>
	public static int Sqrt(long value)
	{
		if (value <= 0)
		{
			return 0;
		}
		ulong rest = (ulong)value;
		ulong result = 0;
		ulong bit = 1UL << 62;
		while (bit > rest)
		{
			bit >>= 2;
		}
		while (bit != 0)
		{
			if (rest >= result + bit)
			{
				rest -= result + bit;
				result = (result >> 1) + bit;
			}
			else
			{
				result >>= 1;
			}
			bit >>= 2;
		}
		return (int)result;
	}

	/// <summary>
	/// Turns a number into a well-mixed seed for Random, so neighbouring numbers give unrelated
	/// sequences.
	/// </summary>
	public static ulong CalculateSeed(int value)
	{
		ulong z = (ulong)(uint)value + 0x9E3779B97F4A7C15UL;
		z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
		z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
		return z ^ (z >> 31);
	}

	/// <summary>
	/// Advances the seed (a 64-bit linear congruential step) and returns its top 32 bits.
	/// </summary>
	private static uint Next(ref ulong seed)
	{
		seed = seed * 6364136223846793005UL + 1442695040888963407UL;
		return (uint)(seed >> 32);
	}

	/// <summary>
	/// A number in 0..max-1 (0 when max is 0).
	/// </summary>
	public static int Random(ref ulong seed, uint max)
	{
		return (int)((ulong)Next(ref seed) * max >> 32);
	}

	/// <summary>
	/// A number in min..max, both included.
	/// </summary>
	public static int Random(ref ulong seed, int min, int max)
	{
		long range = (long)max - min + 1;
		if (range <= 0)
		{
			return min;
		}
		return min + (int)((ulong)Next(ref seed) * (ulong)range >> 32);
	}

	/// <summary>
	/// A number made of the given count of random bits (0..2^bits-1).
	/// </summary>
	public static int RandomBits(ref ulong seed, int bits)
	{
		uint value = Next(ref seed);
		if (bits <= 0)
		{
			return 0;
		}
		return (int)(value >> (32 - bits));
	}

	public static uint NumberOfSetBits(uint value)
	{
		value = value - ((value >> 1) & 0x55555555u);
		value = (value & 0x33333333u) + ((value >> 2) & 0x33333333u);
		return (((value + (value >> 4)) & 0x0F0F0F0Fu) * 0x01010101u) >> 24;
	}

	/// <summary>
	/// A colour stored as 0xAARRGGBB.
	/// </summary>
	public static Color ConvertColor(uint color)
	{
		return new Color(((color >> 16) & 0xFF) / 255f, ((color >> 8) & 0xFF) / 255f, (color & 0xFF) / 255f, ((color >> 24) & 0xFF) / 255f);
	}

	public static uint ConvertColor(this Color color)
	{
		return ColorByte(color.a) << 24 | ColorByte(color.r) << 16 | ColorByte(color.g) << 8 | ColorByte(color.b);
	}

	private static uint ColorByte(float value)
	{
		if (value <= 0f)
		{
			return 0;
		}
		if (value >= 1f)
		{
			return 255;
		}
		return (uint)(value * 255f + 0.5f);
	}

	public static long VectorLengthSq2D(FixedVector2D v)
	{
		return (long)v.x * v.x + (long)v.z * v.z;
	}

	public static long VectorLengthSq3D(FixedVector3D v)
	{
		return (long)v.x * v.x + (long)v.y * v.y + (long)v.z * v.z;
	}

	public static int VectorLength2D(FixedVector2D v)
	{
		return Sqrt(VectorLengthSq2D(v));
	}

	public static int VectorLength3D(FixedVector3D v)
	{
		return Sqrt(VectorLengthSq3D(v));
	}

	/// <summary>
	/// Scales v to the given length and returns its length before; a zero vector stays zero.
	/// </summary>
	public static int Normalize2D(ref FixedVector2D v, int length)
	{
		int old = VectorLength2D(v);
		if (old != 0)
		{
			v.x = (int)((long)v.x * length / old);
			v.z = (int)((long)v.z * length / old);
		}
		return old;
	}

	public static int Normalize3D(ref FixedVector3D v, int length)
	{
		int old = VectorLength3D(v);
		if (old != 0)
		{
			v.x = (int)((long)v.x * length / old);
			v.y = (int)((long)v.y * length / old);
			v.z = (int)((long)v.z * length / old);
		}
		return old;
	}

	private static int Lerp(int a, int b, long t)
	{
		return a + (int)(((long)b - a) * t + 16384 >> 15);
	}

	private static FixedVector3D Lerp(FixedVector3D a, FixedVector3D b, long t)
	{
		return new FixedVector3D(Lerp(a.x, b.x, t), Lerp(a.y, b.y, t), Lerp(a.z, b.z, t));
	}

	/// <summary>
	/// The point at t (0..32768) on the cubic Bezier curve a, b, c, d (de Casteljau's steps).
	/// </summary>
	public static FixedVector3D BezierPosition3D(FixedVector3D a, FixedVector3D b, FixedVector3D c, FixedVector3D d, long t)
	{
		FixedVector3D ab = Lerp(a, b, t);
		FixedVector3D bc = Lerp(b, c, t);
		FixedVector3D cd = Lerp(c, d, t);
		return Lerp(Lerp(ab, bc, t), Lerp(bc, cd, t), t);
	}

	/// <summary>
	/// The direction of the curve at t: a third of the derivative, so b - a at the start and d - c
	/// at the end.
	/// </summary>
	public static FixedVector3D BezierTangent3D(FixedVector3D a, FixedVector3D b, FixedVector3D c, FixedVector3D d, long t)
	{
		FixedVector3D ab = Lerp(a, b, t);
		FixedVector3D bc = Lerp(b, c, t);
		FixedVector3D cd = Lerp(c, d, t);
		return Lerp(bc, cd, t) - Lerp(ab, bc, t);
	}

	/// <summary>
	/// a * b / c rounded toward zero without overflow; the decimal division can round across a
	/// whole number, so the remainder puts it right.
	/// </summary>
	private static long MulDiv(long a, long b, long c)
	{
		decimal p = (decimal)a * b;
		decimal q = decimal.Truncate(p / c);
		decimal r = p - q * c;
		decimal step = ((p < 0m) == (c < 0)) ? 1m : -1m;
		if (r != 0m && (r < 0m) != (p < 0m))
		{
			q -= step;
		}
		else if (Math.Abs(r) >= Math.Abs((decimal)c))
		{
			q += step;
		}
		return (long)q;
	}

	/// <summary>
	/// The nearest point of the line through delta along dir, seen from the origin: delta less its
	/// part along dir.
	/// </summary>
	public static FixedVector2D OffsetToLine2D(FixedVector2D dir, FixedVector2D delta)
	{
		long lengthSq = VectorLengthSq2D(dir);
		if (lengthSq == 0)
		{
			return delta;
		}
		long dot = (long)dir.x * delta.x + (long)dir.z * delta.z;
		return new FixedVector2D(delta.x - (int)MulDiv(dir.x, dot, lengthSq), delta.z - (int)MulDiv(dir.z, dot, lengthSq));
	}

	/// <summary>
	/// Squared distance from the origin to the segment that runs from delta to delta + segment.
	/// </summary>
	public static long DistanceFromSegmentSq2D(FixedVector2D segment, FixedVector2D delta)
	{
		long lengthSq = VectorLengthSq2D(segment);
		long dot = (long)segment.x * delta.x + (long)segment.z * delta.z;
		FixedVector2D nearest = delta;
		if (lengthSq != 0 && dot < 0)
		{
			if (-dot >= lengthSq)
			{
				nearest = new FixedVector2D(delta.x + segment.x, delta.z + segment.z);
			}
			else
			{
				nearest = new FixedVector2D(delta.x - (int)MulDiv(segment.x, dot, lengthSq), delta.z - (int)MulDiv(segment.z, dot, lengthSq));
			}
		}
		return VectorLengthSq2D(nearest);
	}

	private static long Cross(FixedVector2D a, FixedVector2D b)
	{
		return (long)a.x * b.z - (long)a.z * b.x;
	}

	/// <summary>
	/// Squared distance between segment A (from its start along segmentA) and segment B (from its
	/// start along segmentB), where delta is A's start less B's start; 0 when they cross.
	/// </summary>
	public static long SegmentDistanceSq2D(FixedVector2D segmentA, FixedVector2D segmentB, FixedVector2D delta)
	{
		FixedVector2D endA = new FixedVector2D(delta.x + segmentA.x, delta.z + segmentA.z);
		long o1 = Cross(segmentB, delta);
		long o2 = Cross(segmentB, endA);
		if (o1 != 0 || o2 != 0)
		{
			long o3 = Cross(segmentA, new FixedVector2D(-delta.x, -delta.z));
			long o4 = Cross(segmentA, new FixedVector2D(segmentB.x - delta.x, segmentB.z - delta.z));
			if (((o1 <= 0 && o2 >= 0) || (o1 >= 0 && o2 <= 0)) && ((o3 <= 0 && o4 >= 0) || (o3 >= 0 && o4 <= 0)))
			{
				return 0;
			}
		}
		long result = DistanceFromSegmentSq2D(segmentB, new FixedVector2D(-delta.x, -delta.z));
		result = Math.Min(result, DistanceFromSegmentSq2D(segmentB, new FixedVector2D(-endA.x, -endA.z)));
		result = Math.Min(result, DistanceFromSegmentSq2D(segmentA, delta));
		result = Math.Min(result, DistanceFromSegmentSq2D(segmentA, delta - segmentB));
		return result;
	}

	/// <summary>
	/// Where the line from a point P along dirA meets the line from Q along dirB (delta = P - Q):
	/// the meeting point is P + (dirA * lengthA >> 10) and Q + (dirB * lengthB >> 10). False for
	/// parallel lines or a point too far away to count.
	/// </summary>
	public static bool LineIntersect2D(FixedVector2D dirA, FixedVector2D dirB, FixedVector2D delta, out int lengthA, out int lengthB)
	{
		lengthA = 0;
		lengthB = 0;
		long den = Cross(dirA, dirB);
		if (den == 0)
		{
			return false;
		}
		long a = (Cross(dirB, delta) << 10) / den;
		long b = (Cross(dirA, delta) << 10) / den;
		if (a < int.MinValue || a > int.MaxValue || b < int.MinValue || b > int.MaxValue)
		{
			return false;
		}
		lengthA = (int)a;
		lengthB = (int)b;
		return true;
	}

	/// <summary>
	/// True when p lies inside the convex quad a, b, c, d (either winding) or on its border.
	/// </summary>
	public static bool PointInsideQuad2D(FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d, FixedVector2D p)
	{
		long c1 = Cross(b - a, p - a);
		long c2 = Cross(c - b, p - b);
		long c3 = Cross(d - c, p - c);
		long c4 = Cross(a - d, p - d);
		bool negative = c1 < 0 || c2 < 0 || c3 < 0 || c4 < 0;
		bool positive = c1 > 0 || c2 > 0 || c3 > 0 || c4 > 0;
		return !(negative && positive);
	}

	/// <summary>
	/// True when the convex quads a, b, c, d and e, f, g, h overlap by more than a shared border:
	/// no edge of either separates them (separating axis test).
	/// </summary>
	public static bool QuadOverlap2D(FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d, FixedVector2D e, FixedVector2D f, FixedVector2D g, FixedVector2D h)
	{
		FixedVector2D[] quad1 = new FixedVector2D[] { a, b, c, d };
		FixedVector2D[] quad2 = new FixedVector2D[] { e, f, g, h };
		return !HasSeparatingEdge(quad1, quad1, quad2) && !HasSeparatingEdge(quad2, quad1, quad2);
	}

	private static bool HasSeparatingEdge(FixedVector2D[] edges, FixedVector2D[] quad1, FixedVector2D[] quad2)
	{
		for (int i = 0; i < 4; i++)
		{
			FixedVector2D edge = edges[(i + 1) & 3] - edges[i];
			if (edge.x == 0 && edge.z == 0)
			{
				continue;
			}
			long min1, max1, min2, max2;
			Project(quad1, edge, out min1, out max1);
			Project(quad2, edge, out min2, out max2);
			if (max1 <= min2 || max2 <= min1)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The span of the quad's corners along the normal of edge.
	/// </summary>
	private static void Project(FixedVector2D[] quad, FixedVector2D edge, out long min, out long max)
	{
		min = long.MaxValue;
		max = long.MinValue;
		for (int i = 0; i < 4; i++)
		{
			long value = (long)quad[i].z * edge.x - (long)quad[i].x * edge.z;
			min = Math.Min(min, value);
			max = Math.Max(max, value);
		}
	}
}
