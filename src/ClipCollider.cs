/*
 * Holds a single collider reference, m_clipArea, and has no behavior.
 */
using UnityEngine;

public class ClipCollider : MonoBehaviour 
{
	public Collider m_clipArea;

}
