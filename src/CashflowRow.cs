/*
 * Fills one row of a cash-flow table: a title shown as an icon or as plain text, four value
 * columns and a total. Callers set the public fields and then call Refresh. The icon is used when
 * an atlas named "vehicletypes-" plus the title exists. If m_field5 is set, the five text fields
 * are shown as they are; otherwise the four money amounts are shown signed and coloured and summed
 * into the total. The tooltip is enabled only when the icon is shown, and OnShowTooltip supplies
 * its text from the title.
 */
using System;
using UnityEngine;

public class CashflowRow : MonoBehaviour
{
	[NonSerialized]
	public	string		m_titleString;
	[NonSerialized]
	public	string		m_field1;
	[NonSerialized]
	public	string		m_field2;
	[NonSerialized]
	public	string		m_field3;
	[NonSerialized]
	public	string		m_field4;
	[NonSerialized]
	public	string		m_field5;
	[NonSerialized]
	public	long		m_money1;
	[NonSerialized]
	public	long		m_money2;
	[NonSerialized]
	public	long		m_money3;
	[NonSerialized]
	public	long		m_money4;
	public	UISprite	m_icon;
	public	Tooltip		m_tooltip;
	public	UILabel		m_titleLabel;
	public	UILabel		m_incomeLabel;
	public	UILabel		m_expense1Label;
	public	UILabel		m_expense2Label;
	public	UILabel		m_expense3Label;
	public	UILabel		m_totalLabel;
	
	
	public void Refresh()
	{
		UIAtlas	atlas = null;
		if(m_titleString != null)
		{
			atlas = DataStoreManager.GetAtlasInfo("vehicletypes-" + m_titleString);
		}
		if(atlas != null)
		{
			m_icon.atlas = atlas;
			m_icon.spriteName = "vehicletypes-" + m_titleString;
			UpdateLabel(m_titleLabel, (string)null);
			m_tooltip.enabled = true;
		}
		else
		{
			// The title appears as text only when no icon atlas was found, so a row shows either
			// the icon or the text, not both.
			m_icon.spriteName = string.Empty;
			UpdateLabel(m_titleLabel, m_titleString);
			m_tooltip.enabled = false;
		}
		
		// Only m_field5 selects text mode, so a null m_field1 to m_field4 in that mode just leaves
		// its label empty.
		if(m_field5 != null)
		{
			// GetComponentsInChildren also returns sprites on this object, so m_icon is hidden too
			// if it lies in this hierarchy.
			UISprite[]	sprites = GetComponentsInChildren<UISprite>();
			foreach(UISprite s in sprites)
			{
				s.enabled = false;
			}

			UpdateLabel(m_incomeLabel, m_field1);
			UpdateLabel(m_expense1Label, m_field2);
			UpdateLabel(m_expense2Label, m_field3);
			UpdateLabel(m_expense3Label, m_field4);
			UpdateLabel(m_totalLabel, m_field5);
		}
		else
		{
			UpdateLabel(m_incomeLabel, m_money1);
			UpdateLabel(m_expense1Label, m_money2);
			UpdateLabel(m_expense2Label, m_money3);
			UpdateLabel(m_expense3Label, m_money4);
			// For example 500 + -200 + -100 + 0 gives 200, shown in green with a "+".
			UpdateLabel(m_totalLabel, m_money1 + m_money2 + m_money3 + m_money4);
		}
	}


	void	UpdateLabel(UILabel label, string field)
	{
		// Null clears the text but keeps the label's previous colour.
		if(field != null)
		{
			label.color = Color.white;
			label.text = field;
		}
		else
		{
			label.text = string.Empty;
		}
	}


	void	UpdateLabel(UILabel label, long money)
	{
		// Magnitudes under 100 use the long format and larger ones the short format, so -50 shows
		// red "-" plus FormatMoneyLong(50). Zero clears the text and keeps the old colour.
		if(money < 0)
		{
			label.color = Color.red;
			if(money > -100)
			{
				label.text = "-" + Locale.FormatMoneyLong(-money);
			}
			else
			{
				label.text = "-" + Locale.FormatMoneyShort(-money);
			}
		}
		else if(money > 0)
		{
			label.color = Color.green;
			if(money < 100)
			{
				label.text = "+" + Locale.FormatMoneyLong(money);
			}
			else
			{
				label.text = "+" + Locale.FormatMoneyShort(money);
			}
		}
		else
		{
			label.text = string.Empty;
		}
	}


	void	OnShowTooltip()
	{
		// Rows without a title leave the tooltip text unchanged.
		if(m_titleString == null) return;
		
		m_tooltip.m_tooltipText = Locale.Get("GUI_ITEM_" + m_titleString);
	}
}
