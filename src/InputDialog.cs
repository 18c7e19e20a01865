using System;
using UnityEngine;

/// <summary>
/// Dialog that asks for a line of text. Options, comma-separated ('<' stands for a comma inside a
/// value): ok=message sent to the receiver with the text, title=key of GUI_dialog-key,
/// title-parameter=its {0}, input=starting text, max-length=n, history=earlier entries joined by
/// '|', type=ip-port (address characters only), allow-empty (else an empty text is refused and the
/// dialog stays), number=starting number and numbers=earlier numbers: the text is then sent as
/// "number|text". A receiver that sets m_cancelOK while handling the message keeps the dialog open.
/// </summary>
public class InputDialog : DialogWindow
{
	public UILabel m_titleLabel;
	public UIInput m_input;
	public UIInput m_numberInput;
	public DropdownBox m_historyDropdown;
	public DropdownBox m_numberHistoryDropdown;

	[NonSerialized]
	public bool m_cancelOK;

	private string m_okAction;
	private bool m_allowEmpty;
	private bool m_addressOnly;
	private int m_maxLength;
	private bool m_hasNumber;

	void Start()
	{
		string title = string.Empty;
		string titleParameter = string.Empty;
		string input = string.Empty;
		string number = string.Empty;
		string[] history = new string[0];
		string[] numbers = new string[0];
		if (m_options != null) {
			foreach (string opt in Utilities.StringSplit(m_options, ',')) {
				if (opt.StartsWith("ok=")) {
					m_okAction = opt.Substring(3);
				} else if (opt == "allow-empty") {
					m_allowEmpty = true;
				} else if (opt.StartsWith("title=")) {
					title = Locale.Get("GUI_dialog-" + opt.Substring(6));
				} else if (opt.StartsWith("title-parameter=")) {
					titleParameter = opt.Substring(16).Replace('<', ',');
				} else if (opt.StartsWith("max-length=")) {
					int.TryParse(opt.Substring(11), out m_maxLength);
				} else if (opt.StartsWith("input=")) {
					input = opt.Substring(6).Replace('<', ',');
				} else if (opt.StartsWith("history=")) {
					history = Utilities.StringSplit(opt.Substring(8).Replace('<', ','), '|');
				} else if (opt.StartsWith("number=")) {
					m_hasNumber = true;
					number = opt.Substring(7);
				} else if (opt.StartsWith("numbers=")) {
					numbers = Utilities.StringSplit(opt.Substring(8), '|');
				} else if (opt == "type=ip-port") {
					m_addressOnly = true;
				}
			}
		}
		m_titleLabel.text = string.Format(title, titleParameter);
		m_input.text = input;
		if (m_numberInput != null) {
			m_numberInput.text = number;
			m_numberInput.gameObject.SetActiveRecursively(m_hasNumber);
		}
		SetHistory(m_historyDropdown, history, "OnHistorySelect", true);
		SetHistory(m_numberHistoryDropdown, numbers, "OnNumberHistorySelect", m_hasNumber);
		UICamera.selectedObject = m_input.gameObject;
	}

	private void SetHistory(DropdownBox dropdown, string[] entries, string action, bool show)
	{
		if (dropdown == null)
			return;
		dropdown.m_options = entries;
		dropdown.m_target = gameObject;
		dropdown.m_action = action;
		dropdown.gameObject.SetActiveRecursively(show && entries.Length != 0);
	}

	void OnHistorySelect(int index)
	{
		m_input.text = m_historyDropdown.m_options[index];
	}

	void OnNumberHistorySelect(int index)
	{
		m_numberInput.text = m_numberHistoryDropdown.m_options[index];
	}

	void Update()
	{
		m_input.text = Text();
	}

	/// <summary>The typed text, trimmed, cut to the maximum length, for addresses only the
	/// characters an address and port can hold.</summary>
	private string Text()
	{
		string text = m_input.text;
		if (m_addressOnly) {
			string address = string.Empty;
			foreach (char c in text) {
				if (char.IsLetterOrDigit(c) || c == '.' || c == ':' || c == '-')
					address += c;
			}
			text = address;
		}
		if (m_maxLength > 0 && text.Length > m_maxLength)
			text = text.Substring(0, m_maxLength);
		return text;
	}

	void OnOK()
	{
		string text = Text().Trim();
		if (text.Length == 0 && !m_allowEmpty)
			return;
		if (m_hasNumber && m_numberInput != null)
			text = m_numberInput.text.Trim() + "|" + text.Replace("|", string.Empty);
		m_cancelOK = false;
		if (m_receiver != null && m_okAction != null)
			m_receiver.SendMessage(m_okAction, text, SendMessageOptions.DontRequireReceiver);
		if (!m_cancelOK)
			Destroy(gameObject);
	}

	void OnCancel()
	{
		Destroy(gameObject);
	}
}
