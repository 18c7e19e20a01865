// Stand-in for the widget kit's UIInput: a text field. It takes the characters that UICamera sends
// to it while it is selected (OnInput; "\b" erases one) and, on Return, sends OnSubmit to its
// object and gives up the selection. `screen` lists its text while its panel shows.
using UnityEngine;

public class UIInput : MonoBehaviour, StandIn.IScreenText
{
	string mText = string.Empty;

	public string text
	{
		get { return mText; }
		set { mText = value ?? string.Empty; }
	}

	string StandIn.IScreenText.ScreenText
	{
		get { return UIPanel.Shows(transform) ? mText : null; }
	}

	void OnInput(string input)
	{
		if (!enabled || UICamera.selectedObject != gameObject)
			return;
		foreach (char c in input)
		{
			if (c == '\b')
			{
				if (mText.Length > 0)
					mText = mText.Substring(0, mText.Length - 1);
			}
			else if (c >= ' ')
				mText += c;
		}
	}

	/// <summary>Return was pressed in the field: the receivers hear OnSubmit, the field is left.</summary>
	internal void Submit()
	{
		gameObject.SendMessage("OnSubmit", SendMessageOptions.DontRequireReceiver);
		if (UICamera.selectedObject == gameObject)
			UICamera.selectedObject = null;
	}
}
