/*
 * Holds a color ramp taken from a texture, stored as packed ARGB ints, and samples it by index or
 * by a 0..1 position with linear blending.
 */
using UnityEngine;

public class ColorPalette : MonoBehaviour
{
	public Texture2D m_texture;
	public int[] m_colors;
	public int m_width;
	public int m_height;

	public int Width
	{
		get
		{
			return m_width;
		}
	}

	public int Height
	{
		get
		{
			return m_height;
		}
	}

	/// <summary>
	/// Must run before any GetColor call; each pixel is packed as alpha, red, green, blue in
	/// descending bytes.
	/// </summary>
	public void UpdateColors()
	{
		if (m_texture == null)
		{
			m_colors=null;
			return;
		}

		m_width=m_texture.width;
		m_height=m_texture.height;
		Color32[] colors=m_texture.GetPixels32();
		m_colors=new int[colors.Length];
		for (int i=0; i<colors.Length; ++i)
			m_colors[i]=(colors[i].a << 24) | (colors[i].r << 16) | (colors[i].g << 8) | (colors[i].b);
	}

	// Get a color at specific index
	public Color GetColor(int pos)
	{
		int color=m_colors[pos];
		return new Color(((color >> 16) & 0xff) * (1.0f/255.0f), ((color >> 8) & 0xff) * (1.0f/255.0f), (color & 0xff) * (1.0f/255.0f), ((color >> 24) & 0xff) * (1.0f/255.0f));
	}

	// Get a color at specific index (with interpolation)
	public Color GetInterpolatedColor(float x)
	{
		int maxSize=m_width-1;

		// Position x maps to index 0..width-1; with width 5, x=0.6 gives 2.4, blending colors 2
		// and 3 at 0.4. x=1 reaches the last color unblended.
		x*=(maxSize);
		int pos1=Mathf.Clamp((int) x, 0, maxSize);
		Color color1=GetColor(pos1);
		Color color2=GetColor(Mathf.Min(pos1+1, maxSize));

		return Color.Lerp(color1, color2, x-pos1);
	}
}
