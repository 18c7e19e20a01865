/*
 * Stores a building's computed collision polygon, ground edges and height as integers.
 */
using UnityEngine;

public class GeneratedBuildingInfo : ScriptableObject
{
	public int[] m_collisionArea;
	public int[] m_baseArea;
	public int m_height;
}
