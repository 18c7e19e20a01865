using UnityEngine;

/// <summary>
/// Money field; m_value is in hundredths. m_label shows the amount; an amount typed into the
/// UIInput child ("12", "12.5", "1,234.50", with or without the currency) is taken when the input
/// is left, kept within m_min..m_max on the m_interval steps, and the change (new value less old)
/// is sent as m_event to this object and its parents. SetValue changes the value without sending.
/// </summary>
public class MoneyEdit : MonoBehaviour
{
	public UILabel m_label;
	public UIInput m_input;
	public int m_value;
	public int m_min = 0;
	public int m_max = int.MaxValue;
	public int m_interval = 1;
	public string m_event = "OnMoneyEditChange";

	public void SetValue(int value)
	{
		m_value = Clamp(value);
		Show();
	}

	void Update()
	{
		string typed = IntegerEdit.TakeTyped(this, ref m_input);
		if (typed != null) {
			long amount;
			if (Parse(typed, out amount)) {
				int value = Clamp((int)System.Math.Max(int.MinValue, System.Math.Min(int.MaxValue, amount)));
				int delta = value - m_value;
				if (delta != 0) {
					m_value = value;
					for (Transform t = transform; t != null; t = t.parent)
						t.SendMessage(m_event, delta, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
		// Callers may write m_value directly.
		Show();
	}

	private void Show()
	{
		if (m_label != null)
			m_label.text = Locale.FormatMoneyLong(m_value);
	}

	private int Clamp(int value)
	{
		return IntegerEdit.Snap(value, m_min, m_max, m_interval);
	}

	/// <summary>
	/// Hundredths of the amount in the text. Of '.' and ',' the last one is the decimal point when
	/// one or two digits follow it; the others group thousands.
	/// </summary>
	private static bool Parse(string text, out long amount)
	{
		amount = 0;
		string digits = string.Empty;
		int point = -1;
		bool negative = false;
		foreach (char c in text) {
			if (char.IsDigit(c)) {
				digits += c;
			} else if (c == '.' || c == ',') {
				point = digits.Length;
			} else if (c == '-' && digits.Length == 0) {
				negative = true;
			}
		}
		if (digits.Length == 0 || digits.Length > 17)
			return false;
		int decimals = point >= 0 ? digits.Length - point : 0;
		if (decimals > 2)
			decimals = 0;
		amount = long.Parse(digits);
		if (decimals == 0)
			amount *= 100;
		else if (decimals == 1)
			amount *= 10;
		if (negative)
			amount = -amount;
		return true;
	}
}
