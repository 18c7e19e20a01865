/*
 * Keeps a set of HudObjects apart on screen. Add and Remove maintain an unordered, growable array.
 * Each LateUpdate projects every object to screen space with the main camera and sorts by left
 * edge. It then runs three relaxation passes that push overlapping pairs apart, and finally
 * projects the results back to set each transform position.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class HudObjectXComparer : IComparer<HudObject>
{
	#region IComparer implementation
	/// <summary>
	/// Orders by left edge, pos.x − size.x. Size is treated as a half-extent throughout.
	/// </summary>
	public int Compare (HudObject a, HudObject b)
	{
		float diff = (a.m_screenPos.x - a.m_screenSize.x) - (b.m_screenPos.x - b.m_screenSize.x);
		if (diff < 0f) {
			return -1;
		}
		if (diff > 0f) {
			return 1;
		}
		return 0;
	}
	#endregion
}

public class HudOrganizer : MonoBehaviour
{
	#region Public methods
	public void Add (HudObject item)
	{
		// Capacity starts at 128 and doubles when full, copying the existing entries across.
		if (m_count == m_capacity) {
			if (m_buffer == null) {
				m_capacity = 128;
				m_buffer = new HudObject[m_capacity];
			} else {
				m_capacity = m_capacity << 1;
				HudObject[] newBuffer = new HudObject[m_capacity];
				for (int i = 0; i < m_count; ++i) {
					newBuffer [i] = m_buffer [i];
				}
				m_buffer = newBuffer;
			}
		}
		m_buffer [m_count++] = item;
	}
	
	public void Remove (HudObject item)
	{
		// Removes the first match by swapping in the last entry. Order is not kept, which is fine
		// because the array is re-sorted every frame.
		for  (int i = 0; i < m_count; ++i) {
			if (m_buffer[i] == item) {
				--m_count;
				m_buffer[i] = m_buffer[m_count];
				m_buffer[m_count] = null;
				break;
			}
		}
	}
	#endregion
	
	#region MonoBehaviour implementation
	void Awake ()
	{
		// Needs an object tagged MainCamera with a Camera component to exist at Awake.
		m_camera = (Camera)GameObject.FindGameObjectWithTag ("MainCamera").GetComponent<Camera> ();
	}
	
	void OnDestroy ()
	{
		m_buffer = null;
		m_count = 0;
		m_capacity = 0;
		m_comparerX = null;
		m_camera = null;
	}
	
	void LateUpdate ()
	{
		// early exit
		if (m_count == 0) {
			return;
		}
		
		if (m_comparerX == null) {
			m_comparerX = new HudObjectXComparer ();
		}
		
		// project to screen space
		for (int i = 0; i < m_count; ++i) {
			HudObject item = m_buffer [i];
			item.m_screenPos = m_camera.WorldToScreenPoint (item.transform.localPosition);
			// Pushes during a pass add up in m_screenPos2 while m_screenPos is still being read.
			item.m_screenPos2 = item.m_screenPos;
		}
		
		// sort on screen position X
		Array.Sort<HudObject> (m_buffer, 0, m_count, m_comparerX);
		
		// organize
		const int iterations = 3;
		for (int j = 0; j < iterations; ++j) {
			for (int i = 0; i < m_count; ++i) {
				HudObject item1 = m_buffer [i];
				Vector3 pos1 = item1.m_screenPos;
				Vector3 size1 = item1.m_screenSize;
				for (int ii = i + 1; ii < m_count; ++ii) {
					HudObject item2 = m_buffer [ii];
					Vector3 pos2 = item2.m_screenPos;
					Vector3 size2 = item2.m_screenSize;
					// Thanks to the sort, the scan stops at the first item whose left edge lies
					// beyond item1's right edge.
					if (pos2.x - size2.x >= pos1.x + size1.x) {
						break;
					}
					if (Mathf.Abs (pos2.y - pos1.y) < size2.y + size1.y) {
						// Offsets scaled by the combined extents. Mathf.Max guards against zero
						// sizes, and r < 1 means the pair overlaps inside that ellipse.
						float x = (pos2.x - pos1.x) / Mathf.Max (1, size2.x + size1.x);
						float y = (pos2.y - pos1.y) / Mathf.Max (1, size2.y + size1.y);
						float r = x * x + y * y;
						if (r < 1f) {
							r = Mathf.Sqrt (r);
							if (r > 0.00001f) {
								// For combined width 20 and dx 5: x = 0.25, r = 0.25, overlap =
								// 0.75, so each item moves 0.25 × 20 × 0.75 = 3.75 in opposite
								// directions. Items at exactly the same spot are skipped to avoid
								// dividing by zero.
								float overlap = 0.25f / r - 0.25f;
								x *= (size2.x + size1.x) * overlap;
								y *= (size2.y + size1.y) * overlap;
								item1.m_screenPos2.x -= x;
								item1.m_screenPos2.y -= y;
								item2.m_screenPos2.x += x;
								item2.m_screenPos2.y += y;
							}
						}
					}
				}
				// item1 takes its accumulated offset after all its pairs are checked. Later items
				// take theirs when their turn as item1 comes.
				item1.m_screenPos = item1.m_screenPos2;
			}
		}
		
		// unproject from screen space
		for (int i = 0; i < m_count; ++i) {
			HudObject item = m_buffer [i];
			item.transform.localPosition = m_camera.ScreenToWorldPoint (item.m_screenPos);
		}
		
	}
	#endregion
	
	#region Private fields
	private HudObject[] m_buffer = null;
	private int m_count = 0;
	private int m_capacity = 0;
	private HudObjectXComparer m_comparerX = null;
	private Camera m_camera;
	#endregion
}
