/*
 * Holds one car row's icon and its delete and move-right buttons.
 */
using UnityEngine;

public class CustomizeItem : MonoBehaviour
{
	public UISprite m_icon;
	public Button m_deleteButton;
	public Button m_rightButton;
}
