/*
 * Holds the UI references for one row of the controls settings list.
 */
using UnityEngine;

public class SettingsControlsRow : MonoBehaviour
{
	public UILabel m_nameLabel;

	public Checkbox m_primaryCheck;

	public Checkbox m_secondaryCheck;

	public UILabel m_primaryLabel;

	public UILabel m_secondaryLabel;
}
