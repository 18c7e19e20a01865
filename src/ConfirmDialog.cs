/*
 * Shows a confirmation dialog whose text and OK action come from the comma-separated option string
 * stored by DialogWindow.CreateInstance. OK sends the stored action name to the receiver and
 * closes the dialog; Cancel only closes it.
 */
using System;
using UnityEngine;

public class ConfirmDialog : DialogWindow
{
	public UILabel m_titleLabel;
	public UILabel m_textLabel;
	
	private string m_okAction;
	
	void Start()
	{
		string text = string.Empty;
		string param = string.Empty;
		if (m_options!=null) {
			foreach (string opt in Utilities.StringSplit(m_options,',')) {
				if (opt.StartsWith("text=")) {
					text = Locale.Get("GUI_dialog-"+opt.Substring(5));
				}
				else if (opt.StartsWith("ok=")) {
					m_okAction = opt.Substring(3);
				}
				else if (opt.StartsWith("parameter=")) {
					// Commas split the options, so a parameter writes its commas as '<' and they
					// are restored here.
					param = opt.Substring(10).Replace('<',',');
				}
			}
		}
		// The localized text is a format string whose {0} takes the parameter; without a text=
		// option the label ends up empty.
		m_textLabel.text = string.Format(text,param);
	}
	
	void OnOK()
	{
		if (m_receiver!=null && m_okAction!=null)
			m_receiver.SendMessage(m_okAction, SendMessageOptions.DontRequireReceiver);
		Destroy(gameObject);
	}
	
	void OnCancel()
	{
		Destroy(gameObject);
	}
}
