using UnityEngine;

/// <summary>
/// The brush of the terrain edit tools: a size x size grid of strengths sampled from the brush
/// texture (its brightness times its alpha, so both a grey image and a white one with an alpha mask
/// work), and the projector that shows the brush on the ground. Loading the same texture at the
/// same size again keeps the grid.
/// </summary>
public class TerrainBrush
{
	public Projector m_brushProjector;

	private Texture m_texture;
	private int m_size;
	private float[] m_strength;

	public void Load(Texture brushTexture, int size)
	{
		size = Mathf.Max(size, 1);
		if (m_brushProjector == null)
		{
			GameObject projectorObject = new GameObject("TerrainBrush");
			// The projector looks straight down onto the terrain.
			projectorObject.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
			m_brushProjector = projectorObject.AddComponent<Projector>();
			m_brushProjector.material = new Material(Shader.Find("Projector/Light"));
			m_texture = null;
		}
		if (m_strength != null && m_texture == brushTexture && m_size == size)
		{
			return;
		}
		m_texture = brushTexture;
		m_size = size;
		m_strength = new float[size * size];
		m_brushProjector.material.SetTexture("_ShadowTex", brushTexture);

		Texture2D tex = brushTexture as Texture2D;
		if (tex == null)
		{
			// Without an image the brush is solid.
			for (int i = 0; i < m_strength.Length; ++i)
			{
				m_strength[i] = 1f;
			}
			return;
		}

		int width = tex.width;
		int height = tex.height;
		Color[] pixels = tex.GetPixels();
		for (int y = 0; y < size; ++y)
		{
			for (int x = 0; x < size; ++x)
			{
				// The centre of brush cell (x, y) in texel coordinates, read bilinearly.
				float u = Mathf.Clamp((x + 0.5f) / size * width - 0.5f, 0f, width - 1);
				float v = Mathf.Clamp((y + 0.5f) / size * height - 0.5f, 0f, height - 1);
				int x0 = (int)u;
				int y0 = (int)v;
				int x1 = Mathf.Min(x0 + 1, width - 1);
				int y1 = Mathf.Min(y0 + 1, height - 1);
				float fx = u - x0;
				float fy = v - y0;
				float bottom = Mathf.Lerp(Value(pixels[y0 * width + x0]), Value(pixels[y0 * width + x1]), fx);
				float top = Mathf.Lerp(Value(pixels[y1 * width + x0]), Value(pixels[y1 * width + x1]), fx);
				m_strength[y * size + x] = Mathf.Lerp(bottom, top, fy);
			}
		}
	}

	private static float Value(Color c)
	{
		return (c.r + c.g + c.b) / 3f * c.a;
	}

	/// <summary>
	/// The strength at brush cell (x, y), 0 outside the brush.
	/// </summary>
	public float GetStrength(int x, int y)
	{
		if (m_strength == null || x < 0 || y < 0 || x >= m_size || y >= m_size)
		{
			return 0f;
		}
		return m_strength[y * m_size + x];
	}

	public void Release()
	{
		if (m_brushProjector != null)
		{
			Object.Destroy(m_brushProjector.gameObject);
		}
		m_brushProjector = null;
		m_texture = null;
		m_strength = null;
	}
}
