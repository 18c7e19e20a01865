using System;

/// <summary>
/// An axis-aligned box in FixedMath units, borders included.
/// </summary>
[Serializable]
public struct FixedBounds3D
{
	public int minX;
	public int minY;
	public int minZ;
	public int maxX;
	public int maxY;
	public int maxZ;

	/// <summary>
	/// With setValid the box starts empty (min above max), ready for AddPoint and AddBounds, and
	/// overlaps nothing until something is added.
	/// </summary>
	public FixedBounds3D(bool setValid)
	{
		if (setValid)
		{
			minX = minY = minZ = int.MaxValue;
			maxX = maxY = maxZ = int.MinValue;
		}
		else
		{
			minX = minY = minZ = 0;
			maxX = maxY = maxZ = 0;
		}
	}

	public void AddPoint(int x, int y, int z)
	{
		minX = Math.Min(minX, x);
		minY = Math.Min(minY, y);
		minZ = Math.Min(minZ, z);
		maxX = Math.Max(maxX, x);
		maxY = Math.Max(maxY, y);
		maxZ = Math.Max(maxZ, z);
	}

	public void AddBounds(FixedBounds3D bounds)
	{
		minX = Math.Min(minX, bounds.minX);
		minY = Math.Min(minY, bounds.minY);
		minZ = Math.Min(minZ, bounds.minZ);
		maxX = Math.Max(maxX, bounds.maxX);
		maxY = Math.Max(maxY, bounds.maxY);
		maxZ = Math.Max(maxZ, bounds.maxZ);
	}

	public bool Overlap(FixedBounds3D bounds)
	{
		return minX <= bounds.maxX && maxX >= bounds.minX && minY <= bounds.maxY && maxY >= bounds.minY && minZ <= bounds.maxZ && maxZ >= bounds.minZ;
	}

	public FixedVector3D GetCenter()
	{
		return new FixedVector3D((int)(((long)minX + maxX) >> 1), (int)(((long)minY + maxY) >> 1), (int)(((long)minZ + maxZ) >> 1));
	}
}
