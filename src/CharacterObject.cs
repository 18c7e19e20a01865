/*
 * Holds a character prefab's social group, gender and color palettes; it caches the walk and idle
 * animation states on wake and destroys its material copy on destroy.
 */
using UnityEngine;

public class CharacterObject : InstantiatedObject
{
	public string m_id;
	public CitizenData.SocialGroup m_socialGroup;
	public CitizenData.Gender m_gender;
	public ColorPalette m_clothPalette1;
	public ColorPalette m_clothPalette2;
	public ColorPalette m_clothPalette3;
	public ColorPalette m_skinPalette;
	public ColorPalette m_hairPalette;
	[System.NonSerialized]
	public CharacterData m_characterData;
	[System.NonSerialized]
	public Material m_mainMaterial;
	[System.NonSerialized]
	public int m_colorsOn;
	[System.NonSerialized]
	public int m_animState;
	[System.NonSerialized]
	public AnimationState m_walkAnim;
	[System.NonSerialized]
	public AnimationState m_idleAnim;
	public int m_walkSpeed = 512;
	public float m_walkAnimSpeed = 1.0f;

	public void Awake()
	{
		// The states are looked up by name on the Animation component, so the prefab is expected
		// to have clips named "walk" and "idle".
		m_walkAnim = animation["walk"];
		m_idleAnim = animation["idle"];
	}

	void OnDestroy()
	{
		if(m_mainMaterial != null)
		{
			Destroy(m_mainMaterial);
			m_mainMaterial = null;
		}
	}

	void OnDrawGizmosSelected()
	{
		Gizmos.color = Color.yellow;
		// The 0.5 × 2 × 0.5 box is centered one unit up, so its bottom sits at the character's
		// pivot.
		Gizmos.DrawCube(transform.position + new Vector3(0.0f, 1.0f, 0.0f), new Vector3(0.5f, 2.0f, 0.5f));
	}
}
