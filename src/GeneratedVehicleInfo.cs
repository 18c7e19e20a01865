/*
 * Holds a vehicle's generated dimensions, pivot and two anchor values.
 */
using UnityEngine;

public class GeneratedVehicleInfo : ScriptableObject
{
	public int m_width;
	public int m_height;
	public int m_length;
	public int m_pivot;
	public int m_anchor1;
	public int m_anchor2;
}
