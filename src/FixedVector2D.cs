using System;

/// <summary>
/// A fixed-point point or direction on the ground plane (x and z), in FixedMath units.
/// </summary>
[Serializable]
public struct FixedVector2D
{
	public int x;
	public int z;

	public FixedVector2D(int x, int z)
	{
		this.x = x;
		this.z = z;
	}

	public static FixedVector2D operator -(FixedVector2D a, FixedVector2D b)
	{
		return new FixedVector2D(a.x - b.x, a.z - b.z);
	}

	/// <summary>
	/// Writes both coordinates in 24 bits each, so they must stay within +-2^23.
	/// </summary>
	public void Serialize24(DataSerializer s)
	{
		s.WriteInt24(x);
		s.WriteInt24(z);
	}

	public void Deserialize24(DataSerializer s)
	{
		x = s.ReadInt24();
		z = s.ReadInt24();
	}
}
