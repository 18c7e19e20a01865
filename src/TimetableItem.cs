/*
 * One tab per timetable index. It labels itself by index, shows checked when it matches the
 * dialog's current index, and asks the dialog to switch when pressed while checked.
 */
using System;
using UnityEngine;

public class TimetableItem : MonoBehaviour
{
	[NonSerialized] public TimetableDialog m_timetableDialog;

	public UILabel m_label;

	public Checkbox m_checkbox;

	public int m_timetableIndex;

	public void Refresh()
	{
		m_label.text = Locale.Get("GUI_TIMETABLE_NAME_" + m_timetableIndex);
		m_checkbox.ForceChecked(m_timetableDialog.m_timetableIndex == m_timetableIndex);
	}

	private void OnButtonPress()
	{
		if (m_checkbox.isChecked)
		{
			m_timetableDialog.SetTimetableIndex(m_timetableIndex);
		}
	}
}
