/*
 * Joins consecutive CREDITS_n locale entries into one label and scrolls it upward at m_speed units
 * per second, quitting the application once the text has passed the top of the screen or a key is
 * pressed.
 */
using UnityEngine;

public class CreditsScroller : MonoBehaviour
{
	public UILabel m_label;

	public float m_speed = 10f;

	private float m_position;

	private float m_textHeight;

	private bool m_complete;

	private void OnEnable()
	{
		int num = 0;
		string text = Locale.Get("CREDITS_" + num);
		while (true)
		{
			num++;
			string text2 = Locale.TryGet("CREDITS_" + num);
			if (text2 == null)
			{
				break;
			}
			text = text + "\n" + text2;
		}
		text = text.Replace("{b}", "[FFFFFF]");
		text = text.Replace("{/b}", "[-]");
		m_label.text = text;
		m_textHeight = m_label.relativeSize.y * m_label.transform.localScale.y;
		// Starts with the text's top edge at the bottom of the screen; a screen 600 high with text
		// 1000 high starts at -800 and ends above 803.
		m_position = (0f - (float)Screen.height) * 0.5f - m_textHeight * 0.5f;
	}

	private void Update()
	{
		if (!m_complete)
		{
			if (m_position > (float)Screen.height * 0.5f + m_textHeight * 0.5f + 3f || Input.anyKeyDown)
			{
				m_complete = true;
				Application.Quit();
			}
			else
			{
				m_position += Time.deltaTime * m_speed;
				base.transform.localPosition = new Vector3(0f, (int)m_position, -1099f);
			}
		}
	}
}
