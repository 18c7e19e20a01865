/*
 * Holds a prop's generated radius and height as integer values.
 */
using UnityEngine;

public class GeneratedPropInfo : ScriptableObject
{
	public int m_radius;
	public int m_height;
}
