/*
 * Edits the ticket prices of one vehicle type, or of the general entry, and colors each price by
 * how far it sits from that type's optimal price. Refresh loads the stored prices into the edits.
 * Any edit, including the master edit that shifts all prices at once, arms a half-second timer;
 * LateUpdate sends one SetTicketPricesAction when it runs out, or OnDisable sends it at once.
 * Colors are recomputed on each change and every 1.7 seconds so they follow the optimal values.
 */
using UnityEngine;
using System;

public class TicketPriceRow : MonoBehaviour {
	public UILabel m_titleLabel;
	public UISprite m_icon;
	public Tooltip m_tooltip;
	public MoneyEdit m_masterEdit;
	public MoneyEdit m_singleLineEdit;
	public MoneyEdit m_oneZoneEdit;
	public MoneyEdit m_twoZonesEdit;
	public MoneyEdit m_allZonesEdit;
	public MoneyEdit m_oneZoneMonthlyEdit;
	public MoneyEdit m_twoZonesMonthlyEdit;
	public MoneyEdit m_allZonesMonthlyEdit;
	[NonSerialized] public CompanyVehicleTypeData m_ticketPrices;
	[NonSerialized] GameState m_gameState;
	[NonSerialized] PlayerBase m_player;
	[NonSerialized] public CompanyBar m_companyBar;
	float m_changeTimer = 0.0f;
	float m_updateTimer = 0.0f;
	
	void Awake() {
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
	}
	
	public void Refresh() {
		UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo("vehicletypes-" + m_ticketPrices.m_type);
		
		if(atlasInfo != null) {
			m_icon.atlas = atlasInfo;
			m_icon.spriteName = "vehicletypes-" + m_ticketPrices.m_type;
			m_titleLabel.text = Locale.Get("GUI_ITEM_" + m_ticketPrices.m_type);
		}
		else {
			m_icon.spriteName = "";
			m_titleLabel.text = Locale.Get("GUI_ITEM_" + m_ticketPrices.m_type);
		}
		
		m_singleLineEdit.SetValue((int)m_ticketPrices.m_singleLine);
		// The general row, whose type is anyvehicletype, has no single-line price, so that edit is
		// hidden there.
		m_singleLineEdit.gameObject.SetActiveRecursively(m_ticketPrices.m_type != "anyvehicletype");
		m_oneZoneEdit.SetValue((int)m_ticketPrices.m_oneZone);
		m_twoZonesEdit.SetValue((int)m_ticketPrices.m_twoZones);
		m_allZonesEdit.SetValue((int)m_ticketPrices.m_allZones);
		m_oneZoneMonthlyEdit.SetValue((int)m_ticketPrices.m_oneZoneMonthly);
		m_twoZonesMonthlyEdit.SetValue((int)m_ticketPrices.m_twoZonesMonthly);
		m_allZonesMonthlyEdit.SetValue((int)m_ticketPrices.m_allZonesMonthly);
		
		UpdateColors();
	}
	
	void UpdateColors() {
		// Optimal prices are fixed point with 10 fractional bits. Monthly targets are 30 times the
		// matching single-ticket optimum, the same factor OnMasterChange applies to monthly
		// prices.
		UpdateColor(m_singleLineEdit, (int)(m_ticketPrices.m_singleLineOptimal >> (10)));
		UpdateColor(m_oneZoneEdit, (int)(m_ticketPrices.m_oneZoneOptimal >> (10)));
		UpdateColor(m_twoZonesEdit, (int)(m_ticketPrices.m_twoZonesOptimal >> (10)));
		UpdateColor(m_allZonesEdit, (int)(m_ticketPrices.m_allZonesOptimal >> (10)));
		UpdateColor(m_oneZoneMonthlyEdit, (int)(m_ticketPrices.m_oneZoneOptimal >> 10) * 30);
		UpdateColor(m_twoZonesMonthlyEdit, (int)(m_ticketPrices.m_twoZonesOptimal >> 10) * 30);
		UpdateColor(m_allZonesMonthlyEdit, (int)(m_ticketPrices.m_allZonesOptimal >> 10) * 30);
	}
	
	void UpdateColor(MoneyEdit moneyEdit, int target) {
		// Deviation is in tenths of the target, rounded up for values above it. With target 100, a
		// value of 100 gives 99/100 = 0 (white), 101 to 110 give +1 (yellow), and 111 gives +2.
		// Below the target, 81 gives -91/100 = 0 and 80 gives -1 (green), since C# division
		// truncates toward zero. Max(1, target) avoids dividing by zero when the optimum is 0.
		int deviation = ((moneyEdit.m_value - target) * 10 + target - 1) / Mathf.Max(1, target);
		
		if(deviation == +1) {
			moneyEdit.m_label.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
		}
		else if(deviation == +2) {
			moneyEdit.m_label.color = new Color(1.0f, 0.5f, 0.0f, 1.0f);
		}
		else if(deviation >= +3) {
			moneyEdit.m_label.color = new Color(1.0f, 0.0f, 0.0f, 1.0f);
		}
		else if(deviation == -1) {
			moneyEdit.m_label.color = new Color(0.0f, 1.0f, 0.0f, 1.0f);
		}
		else if(deviation == -2) {
			moneyEdit.m_label.color = new Color(0.0f, 1.0f, 1.0f, 1.0f);
		}
		else if(deviation <= -3) {
			moneyEdit.m_label.color = new Color(0.0f, 0.5f, 1.0f, 1.0f);
		}
		else {
			moneyEdit.m_label.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
		}

	}
	
	void OnMasterChange(int delta) {
		m_singleLineEdit.SetValue(m_singleLineEdit.m_value + delta);
		m_oneZoneEdit.SetValue(m_oneZoneEdit.m_value + delta);
		m_twoZonesEdit.SetValue(m_twoZonesEdit.m_value + delta);
		m_allZonesEdit.SetValue(m_allZonesEdit.m_value + delta);
		m_oneZoneMonthlyEdit.SetValue(m_oneZoneMonthlyEdit.m_value + (delta * 30));
		m_twoZonesMonthlyEdit.SetValue(m_twoZonesMonthlyEdit.m_value + (delta * 30));
		m_allZonesMonthlyEdit.SetValue(m_allZonesMonthlyEdit.m_value + (delta * 30));
		
		m_changeTimer = -0.5f;
		// Only the master edit's steps are used, so its own value is put back to 1000 after each
		// one.
		m_masterEdit.m_value = 1000;
		
		m_player.PlayFeedbackSound(m_companyBar.m_modifySound);
		
		UpdateColors();
	}
	
	void OnMoneyEditChange(int delta) {
		// Restarting the timer on each change means the prices are sent once, half a second after
		// the last edit.
		m_changeTimer = -0.5f;
		
		m_player.PlayFeedbackSound(m_companyBar.m_modifySound);
		
		UpdateColors();
	}
	
	void LateUpdate() {
		if(m_changeTimer < 0.0f) {
			m_changeTimer = m_changeTimer + Time.deltaTime;
			
			if(m_changeTimer >= 0.0f) {
				SetPrices();
			}
		}
		
		m_updateTimer = m_updateTimer + Time.deltaTime;
		// The periodic recolor picks up changes in the optimal prices while the player isn't
		// editing.
		if(m_updateTimer > 1.7f) {
			UpdateColors();
			m_updateTimer = 0.0f;
		}
	}
	
	void OnDisable() {
		// Sends a pending change at once rather than losing it when the row is disabled.
		if(m_changeTimer < 0.0f) {
			m_changeTimer = 0.0f;
			SetPrices();
		}
	}
	
	void SetPrices() {
		m_gameState.m_actionManager.AddAction(new SetTicketPricesAction(
			m_ticketPrices.m_type,
			m_singleLineEdit.m_value,
			m_oneZoneEdit.m_value,
			m_twoZonesEdit.m_value,
			m_allZonesEdit.m_value,
			m_oneZoneMonthlyEdit.m_value,
			m_twoZonesMonthlyEdit.m_value,
			m_allZonesMonthlyEdit.m_value,
			m_player
		));
	}
	
	void OnShowTooltip() {
		m_tooltip.m_tooltipText = Locale.Get("GUI_ITEM_" + m_ticketPrices.m_type);
	}
}
