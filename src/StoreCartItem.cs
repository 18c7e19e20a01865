/*
 * Holds the name label and remove button of one cart row.
 */
using UnityEngine;

public class StoreCartItem : MonoBehaviour
{
	public UILabel m_nameLabel;
	public Button m_removeButton;
}
