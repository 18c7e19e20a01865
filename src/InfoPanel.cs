using UnityEngine;

/// <summary>
/// Help window for an area of the interface; the option "info=area" picks the texts
/// GUI_HINT_area (title) and GUI_HELP_area.
/// </summary>
public class InfoPanel : DialogWindow
{
	public UILabel m_titleLabel;
	public UILabel m_textLabel;

	public InfoPanel CreateInstance(string options)
	{
		return (InfoPanel)CreateInstance(null, options);
	}

	void Start()
	{
		string info = string.Empty;
		if (m_options != null) {
			foreach (string opt in Utilities.StringSplit(m_options, ',')) {
				if (opt.StartsWith("info=")) {
					info = opt.Substring(5);
				}
			}
		}
		m_titleLabel.text = Locale.Get("GUI_HINT_" + info);
		m_textLabel.text = Locale.Get("GUI_HELP_" + info);
	}

	void OnClose()
	{
		Destroy(gameObject);
	}
}
