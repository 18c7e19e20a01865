// Stand-in for the widget kit's UIInput: a text field. It takes the characters that UICamera sends
// to it while it is selected (OnInput; "\b" erases one) and, on Return, sends its functionName
// (OnSubmit) to its eventReceiver (its own object by default) and gives up the selection. `screen`
// lists its text while its panel shows.
using UnityEngine;

public class UIInput : MonoBehaviour, StandIn.IScreenText
{
	string mText = string.Empty;

	public GameObject eventReceiver;
	public string functionName = "OnSubmit";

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

	/// <summary>Return was pressed in the field: the receiver hears the function, the field is left.</summary>
	internal void Submit()
	{
		(eventReceiver != null ? eventReceiver : gameObject).SendMessage(functionName, SendMessageOptions.DontRequireReceiver);
		if (UICamera.selectedObject == gameObject)
			UICamera.selectedObject = null;
	}
}
