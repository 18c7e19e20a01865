using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A window of the interface that floats over the others: created as a copy of its own prefab
/// under a parent, stacked by depth, the front one nearest to the camera.
/// </summary>
public class FloatingWindow : MonoBehaviour
{
	// Auto-sized background, optional
	public UISprite m_background;

	/// <summary>Distance in z between two stacked windows; the front window has the lowest z.</summary>
	private const float DepthStep = 20.0f;

	/// <summary>Open windows from back to front.</summary>
	private static List<FloatingWindow> s_windows = new List<FloatingWindow>();

	public FloatingWindow CreateInstance(Transform parent)
	{
		return CreateInstance(parent, transform.localPosition, false);
	}

	public FloatingWindow CreateInstance(Transform parent, Vector3 position, bool flash)
	{
		FloatingWindow inst = (FloatingWindow)Instantiate(this);
		Transform t = inst.transform;
		t.parent = parent;
		t.localPosition = position;
		t.localRotation = transform.localRotation;
		t.localScale = transform.localScale;
		inst.gameObject.SetActive(true);
		inst.BringToFront(flash);
		return inst;
	}

	/// <summary>
	/// Moves the window in front of the others; the window that was in front hears OnNotInFront.
	/// </summary>
	public virtual void BringToFront(bool flash)
	{
		FloatingWindow front = s_windows.Count > 0 ? s_windows[s_windows.Count - 1] : null;
		s_windows.RemoveAll(delegate(FloatingWindow w) { return w == null || w == this; });
		s_windows.Add(this);
		for (int i = 0; i < s_windows.Count; i++) {
			Vector3 pos = s_windows[i].transform.localPosition;
			pos.z = -i * DepthStep;
			s_windows[i].transform.localPosition = pos;
		}
		if (flash && animation != null) {
			animation.Play("flash");
		}
		if (front != null && front != this) {
			front.OnNotInFront();
		}
	}

	protected virtual void OnNotInFront()
	{
	}

	protected virtual void OnDestroy()
	{
		s_windows.Remove(this);
	}
}
