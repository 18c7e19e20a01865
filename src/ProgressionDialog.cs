using System.Collections;
using UnityEngine;

/// <summary>
/// A dialog that tells the player a long task is running. Its options: text= (the locale text
/// "GUI_dialog-" + text), displayed= (the handler its receiver is sent once the dialog has been
/// drawn, so the dialog shows while the task runs) and parameter= (that handler's argument, with
/// '<' standing for ','). The receiver closes the dialog when the task is done.
/// </summary>
public class ProgressionDialog : DialogWindow
{
	public UILabel m_textLabel;

	private IEnumerator Start()
	{
		string displayed = null;
		string param = string.Empty;
		if (m_options != null) {
			foreach (string opt in Utilities.StringSplit(m_options, ',')) {
				if (opt.StartsWith("text=")) {
					m_textLabel.text = Locale.Get("GUI_dialog-" + opt.Substring(5));
				} else if (opt.StartsWith("displayed=")) {
					displayed = opt.Substring(10);
				} else if (opt.StartsWith("parameter=")) {
					param = opt.Substring(10).Replace('<', ',');
				}
			}
		}
		yield return new WaitForEndOfFrame();
		if (m_receiver != null && displayed != null)
			m_receiver.SendMessage(displayed, param, SendMessageOptions.DontRequireReceiver);
	}
}
