// Stand-in for the widget kit's UITexture: a widget showing a whole texture through its material.
// Nothing is drawn; it keeps the material, whose main texture is the one shown. Art is absent, so
// a texture widget that was given no material has a blank one, as its prefab would have held one.
using UnityEngine;

public class UITexture : UIWidget
{
	Material mMaterial;

	public Material material
	{
		get
		{
			if ((object)mMaterial == null)
				mMaterial = (Material)StandIn.Placeholders.Blank(typeof(Material), name);
			return mMaterial;
		}
		set { mMaterial = value; }
	}

	public Texture mainTexture
	{
		get { return material.mainTexture; }
	}
}
