using System;
using UnityEngine;

/// <summary>
/// The thumbnail of an asset browser entry carried under the pointer while the mouse button is
/// held; the object removes itself when the button is released.
/// </summary>
public class DragThumbnail : MonoBehaviour
{
	[NonSerialized]
	public AssetBrowser.ContentInfo m_thumbnailInfo;

	void OnGUI()
	{
		Event current = Event.current;
		if (m_thumbnailInfo == null || current.type == EventType.MouseUp) {
			Destroy(gameObject);
		} else if (current.type == EventType.Repaint) {
			GUI.Label(new Rect(current.mousePosition.x - 32.0f, current.mousePosition.y - 32.0f, 64.0f, 64.0f), m_thumbnailInfo.m_guiContent);
		}
	}
}
