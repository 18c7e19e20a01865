/*
 * Holds one day row's checkbox, label and grid of hour cells.
 */
using UnityEngine;

public class TimetableDay : MonoBehaviour
{
	public Checkbox m_checkbox;

	public UILabel m_label;

	public ControlGrid m_hourGrid;
}
