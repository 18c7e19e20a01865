/*
 * Base for placed map objects: it holds the runtime object data, supplies mesh hooks that do
 * nothing by default, and toggles visibility.
 */
using UnityEngine;

public class MapObject : InstantiatedObject {

	[System.NonSerialized] public ObjectData m_objectData;

	public virtual void FinalizeMesh()
	{
	}

	public virtual void UnFinalizeMesh()
	{
	}

	public virtual void GenerateMesh()
	{
	}

	public virtual void SetVisible(GameState gameState, bool visible)
	{
		var renderer = GetComponent<Renderer>();
		if (renderer != null)
		{
			renderer.enabled = visible;
		}
		else
		{
			// Without a Renderer, the whole GameObject is toggled instead; direct children are
			// toggled in either case.
			gameObject.active = visible;
		}

		foreach (Transform child in transform)
		{
			child.gameObject.active = visible;
		}
	}

}
