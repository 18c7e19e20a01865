// Stand-in for the widget kit's UIAtlas: a texture holding many named sprites. Art is absent, so an
// atlas is its list of sprite names (as a bundle's data describes it).
using System.Collections.Generic;
using UnityEngine;

public class UIAtlas : MonoBehaviour
{
	[System.Serializable]
	public class Sprite
	{
		public string name = string.Empty;
	}

	[SerializeField]
	List<Sprite> mSprites = new List<Sprite>();

	public List<Sprite> spriteList
	{
		get { return mSprites; }
		set { mSprites = value; }
	}
}
