using UnityEngine;

/// <summary>
/// Whole-number field. m_label shows m_value through m_pattern; a number typed into the UIInput
/// child is taken when the input is left (Return or another selection), kept within m_min..m_max
/// on the m_interval steps, and the new value is sent as m_event to this object and its parents.
/// SetValue changes the value without sending.
/// </summary>
public class IntegerEdit : MonoBehaviour
{
	public UILabel m_label;
	public UIInput m_input;
	public int m_value;
	public int m_min = 0;
	public int m_max = int.MaxValue;
	public int m_interval = 1;
	public string m_pattern = "{0}";
	public string m_event = "OnIntegerEditChange";

	public void SetValue(int value)
	{
		m_value = Clamp(value);
		Show();
	}

	void Update()
	{
		string typed = TakeTyped(this, ref m_input);
		if (typed != null) {
			int value;
			if (Parse(typed, out value)) {
				value = Clamp(value);
				if (value != m_value) {
					m_value = value;
					for (Transform t = transform; t != null; t = t.parent)
						t.SendMessage(m_event, m_value, SendMessageOptions.DontRequireReceiver);
				}
			}
		}
		// Callers may write m_value directly.
		Show();
	}

	private void Show()
	{
		if (m_label != null)
			m_label.text = string.IsNullOrEmpty(m_pattern) ? m_value.ToString() : string.Format(m_pattern, m_value);
	}

	private int Clamp(int value)
	{
		return Snap(value, m_min, m_max, m_interval);
	}

	/// <summary>The value on the nearest of the interval's steps from min, within min..max.</summary>
	internal static int Snap(int value, int min, int max, int interval)
	{
		if (interval > 1) {
			long steps = ((long)value - min + (value >= min ? interval / 2 : -(interval / 2))) / interval;
			value = (int)System.Math.Max(int.MinValue, System.Math.Min(int.MaxValue, min + steps * interval));
		}
		return Mathf.Clamp(value, min, max);
	}

	/// <summary>
	/// The text typed into the owner's UIInput child once the input is left, which empties the
	/// input; null while there is none. The edit fields of money and time take their input so too.
	/// </summary>
	internal static string TakeTyped(Component owner, ref UIInput input)
	{
		if (input == null)
			input = owner.GetComponentInChildren<UIInput>();
		if (input == null || input.text.Length == 0 || UICamera.selectedObject == input.gameObject)
			return null;
		string typed = input.text;
		input.text = string.Empty;
		return typed;
	}

	/// <summary>The first whole number in the text, e.g. "40 %" gives 40.</summary>
	private static bool Parse(string text, out int value)
	{
		value = 0;
		int start = 0;
		while (start < text.Length && !char.IsDigit(text[start]))
			start++;
		int end = start;
		while (end < text.Length && char.IsDigit(text[end]))
			end++;
		if (start == end)
			return false;
		long number;
		if (!long.TryParse(text.Substring(start, end - start), out number))
			number = long.MaxValue;
		if (start > 0 && text[start - 1] == '-')
			number = -number;
		value = (int)System.Math.Max(int.MinValue, System.Math.Min(int.MaxValue, number));
		return true;
	}
}
