/*
 * Stores the widget's vertex colour at each raycast point in m_currentColor, and resets it to
 * transparent black when hover ends.
 */
using UnityEngine;

public class VertexColorTest : MonoBehaviour {
	public	UIWidget	m_widget;
	public	Color		m_currentColor;
	
	
	void	OnRaycastCollider(Vector3 position)
	{
		Color	c;
		m_widget.TestVertexColor(position, out c);
		m_currentColor = c;
	}
	
	
	void	OnHover(bool isOver)
	{
		if(!isOver)
		{
			m_currentColor = new Color(0,0,0,0);
		}
	}
}
