// Stand-in for the engine's standard image-effect base script (ImageEffectBase): a camera script
// whose effect draws with a material made from its shader. Rendering draws nothing here.
using UnityEngine;

public class ImageEffectBase : MonoBehaviour
{
	public Shader shader;

	private Material m_material;

	/// <summary>The effect's material, made from shader on first use.</summary>
	protected Material material
	{
		get
		{
			if (m_material == null)
				m_material = new Material(shader);
			return m_material;
		}
	}
}
