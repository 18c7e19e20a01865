// Stand-in for the widget kit's UIButtonColor: tints a button's widget while the button is hovered
// or pressed, and brings it back to its resting colour mColor afterwards.
using UnityEngine;

public class UIButtonColor : MonoBehaviour
{
	/// <summary>The resting colour: the widget's colour when the button starts.</summary>
	public Color mColor = Color.white;

	static readonly Color s_hoverTint = new Color(0.88f, 0.78f, 0.6f, 1f);
	static readonly Color s_pressedTint = new Color(0.72f, 0.64f, 0.5f, 1f);

	UIWidget mWidget;
	bool mHovered;

	void Start()
	{
		UIWidget[] widgets = GetComponentsInChildren<UIWidget>();
		if (widgets.Length > 0)
		{
			mWidget = widgets[0];
			mColor = mWidget.color;
		}
	}

	void OnHover(bool isOver)
	{
		mHovered = isOver;
		Tint(isOver ? s_hoverTint : mColor);
	}

	void OnPress(bool isPressed)
	{
		Tint(isPressed ? s_pressedTint : (mHovered ? s_hoverTint : mColor));
	}

	void Tint(Color c)
	{
		if (enabled && mWidget != null)
			mWidget.color = c;
	}
}
