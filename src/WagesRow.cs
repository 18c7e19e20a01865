/*
 * Shows and edits one staff group on the wages page (drivers, maintenance personnel or inspectors,
 * chosen by m_type) and previews the effect of the current edit values. Refresh loads the icon,
 * tooltip and stored wage, plus the overcrowding or inspector count, into the edits. LateUpdate
 * recomputes happiness and its result every frame from the unsaved edits. Edits save nothing here:
 * they arm CompanyBar's wages timer, which later sends all three rows in one action.
 */
using UnityEngine;
using System;

public class WagesRow : MonoBehaviour {
	public UISprite m_icon;
	public Tooltip m_tooltip;
	public MoneyEdit m_wageEdit;
	public UILabel m_countLabel;
	public IntegerEdit m_countEdit;
	public UILabel m_happinessLabel;
	public UILabel m_resultLabel;
	public int m_type;
	[NonSerialized] GameState m_gameState;
	[NonSerialized] PlayerBase m_player;
	[NonSerialized] public CompanyBar m_companyBar;
	
	void Awake() {
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
	}
	
	public void Refresh() {
		// Also fetches the tagged GameState and Player here when m_gameState is still null, so
		// Refresh works even if Awake has not set them.
		if(m_gameState == null) {
			m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
			m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
		}
		
		if(m_type == 0) {
			UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo("company-wages-driver");
		
			m_icon.atlas = atlasInfo;
			m_icon.spriteName = "company-wages-driver";
			m_tooltip.m_tooltipText = Locale.Get("GUI_HINT_DRIVERS");
			m_countLabel.text = Locale.Get("GUI_WAGES_ALLOW_OVERCROWDING");
			m_countEdit.m_pattern = Locale.Get("ID_PERCENTAGE");
			// For drivers the count edit holds the allowed overcrowding, a percentage in steps of
			// 10 up to 100.
			m_countEdit.m_interval = 10;
			m_countEdit.m_max = 100;
			
			m_wageEdit.SetValue((int)m_player.m_playerData.m_companyData.m_driverWage);
			m_countEdit.SetValue(m_player.m_playerData.m_companyData.m_overcrowding);
			
			m_countLabel.gameObject.SetActiveRecursively(true);
			m_countEdit.gameObject.SetActiveRecursively(true);
		}
		else if(m_type == 1) {
			UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo("company-wages-maintenance");
		
			m_icon.atlas = atlasInfo;
			m_icon.spriteName = "company-wages-maintenance";
			m_tooltip.m_tooltipText = Locale.Get("GUI_HINT_MAINTENANCE_PERSONNEL");
			
			m_wageEdit.SetValue((int)m_player.m_playerData.m_companyData.m_maintenanceWage);
			
			// Maintenance has no count, so both count controls are hidden.
			m_countLabel.gameObject.SetActiveRecursively(false);
			m_countEdit.gameObject.SetActiveRecursively(false);
		}
		else if(m_type == 2) {
			UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo("company-wages-inspector");
		
			m_icon.atlas = atlasInfo;
			m_icon.spriteName = "company-wages-inspector";
			m_tooltip.m_tooltipText = Locale.Get("GUI_HINT_INSPECTORS");
			m_countLabel.text = Locale.Get("GUI_WAGES_COUNT");
			m_countEdit.m_pattern = "{0}";
			m_countEdit.m_interval = 1;
			m_countEdit.m_max = 10000;
			
			m_wageEdit.SetValue((int)m_player.m_playerData.m_companyData.m_inspectorWage);
			m_countEdit.SetValue(m_player.m_playerData.m_companyData.m_inspectorCount);
			
			m_countLabel.gameObject.SetActiveRecursively(true);
			m_countEdit.gameObject.SetActiveRecursively(true);
		}
		
		UpdateHappiness();
	}
	
	public void UpdateHappiness() {
		if(m_type == 0) {
			// Overcrowding raises the driver wage reference by its square over 25. With economy 0
			// and overcrowding 50, popLimit is 800+100 = 900. A wage of 900 then gives wageFactor
			// 100, driver happiness 100 - 1000000/60000 = 84, and a passenger figure of
			// 1000000/510000 = 1. A zero wage gives 0 and 100.
			long popLimit = 800L + Mathf.Clamp(m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500) + (m_countEdit.m_value * m_countEdit.m_value / 25);
		
			long wageFactor = m_wageEdit.m_value * 100 / popLimit;
			
			long passengerHappiness2 = 1000000L / (50L * wageFactor * wageFactor + 10000L);
			long driverHappiness = 100L - 1000000L / (5L * wageFactor * wageFactor + 10000L);
			
			m_happinessLabel.text = String.Format(Locale.Get("GUI_WAGES_HAPPINESS_PATTERN"), Locale.FormatPercentage((int)driverHappiness));
			m_resultLabel.text = String.Format(Locale.Get("GUI_WAGES_IGNORE_PASSENGERS"), Locale.FormatPercentage((int)passengerHappiness2));
		}
		else if(m_type == 1) {
			long popLimit = 1100L + Mathf.Clamp(m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
		
			long wageFactor = m_wageEdit.m_value * 100 / popLimit;
		
			long happiness = 100L - 1000000L / (5L * wageFactor * wageFactor + 10000L);
			
			m_happinessLabel.text = String.Format(Locale.Get("GUI_WAGES_HAPPINESS_PATTERN"), Locale.FormatPercentage((int)happiness));
			// Efficient time is happiness scaled to 60, so 84 happiness shows 50.
			m_resultLabel.text = String.Format(Locale.Get("GUI_WAGES_EFFICIENT_TIME"), happiness * 60L / 100L);
		}
		else if(m_type == 2) {
			long popLimit = 1300L + Mathf.Clamp(m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
		
			long wageFactor = m_wageEdit.m_value * 100 / popLimit;
			
			long happiness = 100L - 1000000L / (5L * wageFactor * wageFactor + 10000L);
			
			long cheaters = m_player.m_playerData.m_companyData.m_cheaters;
			// A zero cheater count is replaced by 1 only to avoid dividing by zero.
			if(cheaters == 0) {
				cheaters = 1;
			}
			
			// The catch rate is about 100*k/(k+1024), with k = (count<<35)/cheaters, the first
			// factor CompanyBar uses for penalty fares, then scaled by happiness. Zero inspectors
			// give 0.
			long catchRate = (100L - ((100L * 1024L) / ((((long)m_countEdit.m_value << (5 + 30)) / cheaters + 1024L)))) * happiness / 100L;

			m_happinessLabel.text = String.Format(Locale.Get("GUI_WAGES_HAPPINESS_PATTERN"), Locale.FormatPercentage((int)happiness));
			m_resultLabel.text = String.Format(Locale.Get("GUI_WAGES_CATCH_DODGERS"), Locale.FormatPercentage((int)catchRate));
		}
	}
	
	void OnMoneyEditChange(int delta) {
		// Arms CompanyBar's half-second timer. Restarting it on every change means the wages are
		// sent once, after the last edit.
		m_companyBar.m_wagesTimer = -0.5f;
		
		m_player.PlayFeedbackSound(m_companyBar.m_modifySound);
	}
	
	void OnIntegerEditChange(int delta) {
		m_companyBar.m_wagesTimer = -0.5f;
		
		m_player.PlayFeedbackSound(m_companyBar.m_modifySound);
	}
	
	void LateUpdate() {
		UpdateHappiness();
	}
}
