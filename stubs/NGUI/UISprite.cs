// Stand-in for the widget kit's UISprite: a widget showing one sprite of an atlas, by name.
// Nothing is drawn; the sprite keeps its atlas and sprite name.
using UnityEngine;

public class UISprite : UIWidget
{
	UIAtlas mAtlas;
	string mSpriteName = string.Empty;

	public UIAtlas atlas
	{
		get { return mAtlas; }
		set { mAtlas = value; }
	}

	public string spriteName
	{
		get { return mSpriteName; }
		set { mSpriteName = value ?? string.Empty; }
	}
}
