/*
 * Shows the player company's money and reputation in a status bar and builds their tooltips.
 * Update polls the company data and redraws only the values that changed, then waits half a second
 * before polling again. The tooltip handlers build coloured text on demand from the same company
 * data. Colour tags come from GetValueColor and GetReputationColor, and each is closed with "[-]".
 */
using UnityEngine;

public class StatusBar : MonoBehaviour {
	public GameState m_gameState;

	public PlayerBase m_player;

	public UILabel m_moneyLabel;

	public UISprite m_reputationHandle;

	public Tooltip m_reputationTooltip;

	public Tooltip m_moneyTooltip;

	private float m_updateTimer;

	/// <summary>
	/// Starting at -1 makes the first poll differ from the stored values, so both displays are
	/// drawn on the first pass.
	/// </summary>
	private long m_lastMoney = -1L;

	private int m_lastReputation = -1;

	private void Awake() {
	}

	public void Refresh() {
	}

	private void Update() {
		m_updateTimer -= Time.deltaTime;
		// The timer is reset only after a change, so the bar checks every frame while values are
		// steady and pauses 0.5 s after an update.
		if (m_updateTimer > 0f) {
			return;
		}
		if (m_player.m_playerData.m_companyData.m_money != m_lastMoney) {
			m_lastMoney = m_player.m_playerData.m_companyData.m_money;
			// A spend multiplier of zero shows the infinity symbol in place of an amount.
			if (m_gameState.m_spendMultiplier == 0) {
				m_moneyLabel.text = Locale.Get("GUI_INFINITY_SYMBOL");
			} else {
				m_moneyLabel.text = Locale.FormatMoneyLong(m_lastMoney);
			}
			m_updateTimer = 0.5f;
		}
		if (m_player.m_playerData.m_companyData.m_reputation != m_lastReputation) {
			m_lastReputation = m_player.m_playerData.m_companyData.m_reputation;
			// Reputation is fixed-point with 1<<20 as full, and the handle moves over 170 units
			// starting at 19-85. Rep 0 gives x = -66, rep 524288 gives 19, and rep 1048576 gives
			// 104.
			m_reputationHandle.transform.localPosition = new Vector3((float)(19 + ((m_lastReputation - 524288) * 170 >> 20)), 1f, 0f);
			m_updateTimer = 0.5f;
		}
	}

	/// <summary>
	/// Green marks a positive amount, red a negative one and white zero.
	/// </summary>
	private string GetValueColor(long amount) {
		if (amount > 0L) {
			return "[00EE00]";
		}
		if (amount < 0L) {
			return "[FF0000]";
		}
		return "[FFFFFF]";
	}

	private void OnMoneyTooltip() {
		// Scales the money by the spend multiplier as a percentage: 1000 at multiplier 50 gives
		// 500.
		long cash = m_player.m_playerData.m_companyData.m_money * m_gameState.m_spendMultiplier / 100;
		long debt = 0L;
		CompanyLoanData[] loans = m_player.m_playerData.m_companyData.m_loans;
		if (loans != null) {
			foreach (CompanyLoanData companyLoanData in loans) {
				// Debt builds up as a negative sum, so net cash is cash plus it.
				debt -= companyLoanData.m_amount;
			}
		}
		long netCash = cash + debt;
		long infraValue = m_player.m_playerData.m_companyData.m_infraValue;
		long vehicleValue = m_player.m_playerData.m_companyData.m_vehicleValue;
		long businessValue = m_player.m_playerData.m_companyData.m_businessValue;
		long companyValue = m_player.m_playerData.m_companyData.m_companyValue;
		string tooltipText = string.Format(Locale.Get("GUI_STATUS_COMPANY_VALUE_PATTERN"), GetValueColor(companyValue) + Locale.FormatMoneyLong(companyValue) + "[-]");
		// The cash, debt and net-cash lines are left out when the multiplier is zero, the same
		// case that shows infinity.
		if (m_gameState.m_spendMultiplier != 0) {
			tooltipText += "\n";
			tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_CASH_PATTERN"), GetValueColor(cash) + Locale.FormatMoneyLong(cash) + "[-]");
			tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_DEBT_PATTERN"), GetValueColor(debt) + Locale.FormatMoneyLong(debt) + "[-]");
			tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_NET_CASH_PATTERN"), GetValueColor(netCash) + Locale.FormatMoneyLong(netCash) + "[-]");
		}
		tooltipText += "\n";
		tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_INFRA_VALUE_PATTERN"), GetValueColor(infraValue) + Locale.FormatMoneyLong(infraValue) + "[-]");
		tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_VEHICLE_VALUE_PATTERN"), GetValueColor(vehicleValue) + Locale.FormatMoneyLong(vehicleValue) + "[-]");
		tooltipText = tooltipText + "\n" + string.Format(Locale.Get("GUI_STATUS_BUSINESS_VALUE_PATTERN"), GetValueColor(businessValue) + Locale.FormatMoneyLong(businessValue) + "[-]");
		m_moneyTooltip.m_tooltipText = tooltipText;
	}

	/// <summary>
	/// Expects reputation on a 0–100 scale and colours it in bands of 20, from red below 20 to
	/// green at 80 and above.
	/// </summary>
	private string GetReputationColor(int rep) {
		if (rep >= 80) {
			return "[00EE00]";
		}
		if (rep >= 60) {
			return "[88EE00]";
		}
		if (rep >= 40) {
			return "[FFEE00]";
		}
		if (rep >= 20) {
			return "[FF8800]";
		}
		return "[FF0000]";
	}

	private void OnReputationTooltip() {
		// Turns the fixed-point value into a percentage: 1<<20 gives 100, and 1<<19 gives 50.
		int reputation = m_player.m_playerData.m_companyData.m_reputation * 100 >> 20;
		string tooltipText = string.Format(Locale.Get("GUI_STATUS_TOTAL_REPUTATION_PATTERN"), GetReputationColor(reputation) + Locale.FormatPercentage(reputation) + "[-]");
		string format = Locale.Get("GUI_STATUS_REPUTATION_PATTERN");
		tooltipText += "\n";
		// Adds one line per social group, naming it by the enum name of index i, with the group's
		// own reputation taken from m_reputations.
		for (int i = 0; i < CitizenData.SocialGroupCount; i++) {
			string groupName = Locale.Get("GUI_ITEM_" + (CitizenData.SocialGroup)i);
			reputation = (m_player.m_playerData.m_companyData.m_reputations[i] * 100 >> 20);
			tooltipText = tooltipText + "\n" + string.Format(format, groupName, GetReputationColor(reputation) + Locale.FormatPercentage(reputation) + "[-]");
		}
		m_reputationTooltip.m_tooltipText = tooltipText;
	}
}
