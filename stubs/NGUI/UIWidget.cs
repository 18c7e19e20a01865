// Stand-in for the widget kit's UIWidget: the base of everything the kit draws (labels, sprites,
// textures). Nothing is drawn; a widget keeps its state (colour, depth, pivot) and its size is its
// transform's localScale, as the kit of that era has it. Whether it shows is decided by Visible.
using UnityEngine;

public class UIWidget : MonoBehaviour
{
	public enum Pivot
	{
		TopLeft,
		Top,
		TopRight,
		Left,
		Center,
		Right,
		BottomLeft,
		Bottom,
		BottomRight,
	}

	Color mColor = Color.white;
	Pivot mPivot = Pivot.Center;
	int mDepth = 0;

	public Color color
	{
		get { return mColor; }
		set { mColor = value; }
	}

	public int depth
	{
		get { return mDepth; }
		set { mDepth = value; }
	}

	/// <summary>The colour of the widget's geometry at a world position: a widget is one flat quad
	/// of its colour, one unit wide in local space and placed by its pivot; outside it the colour
	/// is clear. True when the position lies on the quad.</summary>
	public bool TestVertexColor(Vector3 worldPosition, out Color c)
	{
		Vector3 local = transform.InverseTransformPoint(worldPosition);
		Vector2 offset = PivotOffset();
		float x = local.x - offset.x;
		float y = local.y - offset.y;
		bool inside = x >= -0.5f && x <= 0.5f && y >= -0.5f && y <= 0.5f;
		c = inside ? mColor : new Color(0f, 0f, 0f, 0f);
		return inside;
	}

	/// <summary>Where the quad's centre lies in local units relative to the pivot point.</summary>
	Vector2 PivotOffset()
	{
		int column = (int)mPivot % 3;
		int row = (int)mPivot / 3;
		return new Vector2(0.5f - column * 0.5f, -0.5f + row * 0.5f);
	}

	/// <summary>Shown when its colour is not transparent and the panel it belongs to (the
	/// nearest one above it) is enabled. The engine checks the object's own activity.</summary>
	internal bool Visible
	{
		get { return mColor.a > 0f && UIPanel.Shows(transform); }
	}
}
