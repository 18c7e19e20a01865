/*
 * References to one scenario row's label, checkbox and status icon.
 */
using UnityEngine;

public class CampaignDialogRow : MonoBehaviour
{
	public UILabel m_nameLabel;

	public Checkbox m_checkbox;

	public UISprite m_icon;
}
