using System;
using UnityEngine;

/// <summary>
/// A fixed-point position or direction in FixedMath units (FixedMath.ONE to the metre); it
/// converts to a world Vector3 freely and back from one by an explicit cast.
/// </summary>
[Serializable]
public struct FixedVector3D
{
	public int x;
	public int y;
	public int z;

	public FixedVector3D(int x, int y, int z)
	{
		this.x = x;
		this.y = y;
		this.z = z;
	}

	public static FixedVector3D operator +(FixedVector3D a, FixedVector3D b)
	{
		return new FixedVector3D(a.x + b.x, a.y + b.y, a.z + b.z);
	}

	public static FixedVector3D operator -(FixedVector3D a, FixedVector3D b)
	{
		return new FixedVector3D(a.x - b.x, a.y - b.y, a.z - b.z);
	}

	public static implicit operator Vector3(FixedVector3D v)
	{
		return new Vector3(FixedMath.FixedToFloat(v.x), FixedMath.FixedToFloat(v.y), FixedMath.FixedToFloat(v.z));
	}

	public static explicit operator FixedVector3D(Vector3 v)
	{
		return new FixedVector3D(FixedMath.FloatToFixed(v.x), FixedMath.FloatToFixed(v.y), FixedMath.FloatToFixed(v.z));
	}

	/// <summary>
	/// Writes the three coordinates in 24 bits each, so they must stay within +-2^23.
	/// </summary>
	public void Serialize24(DataSerializer s)
	{
		s.WriteInt24(x);
		s.WriteInt24(y);
		s.WriteInt24(z);
	}

	public void Deserialize24(DataSerializer s)
	{
		x = s.ReadInt24();
		y = s.ReadInt24();
		z = s.ReadInt24();
	}
}
