// Stand-in for the widget kit's UIPanel: the container that draws the widgets below it, clipped to
// its clip range. Nothing is drawn; a disabled panel hides its widgets from `screen`.
using UnityEngine;

public class UIPanel : MonoBehaviour
{
	Vector4 mClipRange = Vector4.zero;

	/// <summary>The clip area: centre x, centre y, width, height.</summary>
	public Vector4 clipRange
	{
		get { return mClipRange; }
		set { mClipRange = value; }
	}

	/// <summary>Whether the nearest panel at or above t (which draws what lies at t) is enabled;
	/// with no panel above, the kit would make one, so it shows.</summary>
	internal static bool Shows(Transform t)
	{
		for (; t != null; t = t.parent)
		{
			UIPanel[] panels = t.GetComponents<UIPanel>();
			if (panels.Length > 0)
				return panels[0].enabled;
		}
		return true;
	}
}
