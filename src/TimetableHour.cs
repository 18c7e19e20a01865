/*
 * Holds one hour cell: a background tinted when active, the hour label, and the departures label.
 */
using UnityEngine;

public class TimetableHour : MonoBehaviour
{
	public UIWidget m_background;

	public UILabel m_label1;

	public UILabel m_label2;
}
