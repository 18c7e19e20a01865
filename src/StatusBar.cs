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
	/// Starting at -1 forces the first Update to fill both displays.
	/// </summary>
	private long m_lastMoney = -1L;

	private int m_lastReputation = -1;

	private void Awake() {
	}

	public void Refresh() {
	}

	private void Update() {
		m_updateTimer -= Time.deltaTime;
		// After a change the display is frozen for half a second; with no change it checks each
		// frame.
		if (m_updateTimer > 0f) {
			return;
		}
		if (m_player.m_playerData.m_companyData.m_money != m_lastMoney) {
			m_lastMoney = m_player.m_playerData.m_companyData.m_money;
			// A spend multiplier of 0 means money is not limited, so the label shows infinity.
			if (m_gameState.m_spendMultiplier == 0) {
				m_moneyLabel.text = Locale.Get("GUI_INFINITY_SYMBOL");
			} else {
				m_moneyLabel.text = Locale.FormatMoneyLong(m_lastMoney);
			}
			m_updateTimer = 0.5f;
		}
		if (m_player.m_playerData.m_companyData.m_reputation != m_lastReputation) {
			m_lastReputation = m_player.m_playerData.m_companyData.m_reputation;
			// Reputation is fixed point with 1 << 20 as 100 %, so 524288 is the midpoint; the
			// handle moves 170 units per full range around x = 19, e.g. 1048576 gives 19 + 85 =
			// 104.
			m_reputationHandle.transform.localPosition = new Vector3((float)(19 + ((m_lastReputation - 524288) * 170 >> 20)), 1f, 0f);
			m_updateTimer = 0.5f;
		}
	}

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
		// Cash is shown scaled by the spend multiplier as a percentage.
		long num = m_player.m_playerData.m_companyData.m_money * m_gameState.m_spendMultiplier / 100;
		long num2 = 0L;
		CompanyLoanData[] loans = m_player.m_playerData.m_companyData.m_loans;
		if (loans != null) {
			foreach (CompanyLoanData companyLoanData in loans) {
				// Loans are summed as a negative debt.
				num2 -= companyLoanData.m_amount;
			}
		}
		long num3 = num + num2;
		long num4 = m_player.m_playerData.m_companyData.m_infraValue;
		long num5 = m_player.m_playerData.m_companyData.m_vehicleValue;
		long num6 = m_player.m_playerData.m_companyData.m_businessValue;
		long num7 = m_player.m_playerData.m_companyData.m_companyValue;
		string text = string.Format(Locale.Get("GUI_STATUS_COMPANY_VALUE_PATTERN"), GetValueColor(num7) + Locale.FormatMoneyLong(num7) + "[-]");
		// Cash, debt and net cash are left out when money is unlimited.
		if (m_gameState.m_spendMultiplier != 0) {
			text += "\n";
			text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_CASH_PATTERN"), GetValueColor(num) + Locale.FormatMoneyLong(num) + "[-]");
			text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_DEBT_PATTERN"), GetValueColor(num2) + Locale.FormatMoneyLong(num2) + "[-]");
			text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_NET_CASH_PATTERN"), GetValueColor(num3) + Locale.FormatMoneyLong(num3) + "[-]");
		}
		text += "\n";
		text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_INFRA_VALUE_PATTERN"), GetValueColor(num4) + Locale.FormatMoneyLong(num4) + "[-]");
		text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_VEHICLE_VALUE_PATTERN"), GetValueColor(num5) + Locale.FormatMoneyLong(num5) + "[-]");
		text = text + "\n" + string.Format(Locale.Get("GUI_STATUS_BUSINESS_VALUE_PATTERN"), GetValueColor(num6) + Locale.FormatMoneyLong(num6) + "[-]");
		m_moneyTooltip.m_tooltipText = text;
	}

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
		// Converts the 1 << 20 fixed point to whole percent, e.g. 786432 gives 75.
		int num = m_player.m_playerData.m_companyData.m_reputation * 100 >> 20;
		string text = string.Format(Locale.Get("GUI_STATUS_TOTAL_REPUTATION_PATTERN"), GetReputationColor(num) + Locale.FormatPercentage(num) + "[-]");
		string format = Locale.Get("GUI_STATUS_REPUTATION_PATTERN");
		text += "\n";
		// Walks six social groups; m_reputations must have at least six entries.
		for (int i = 0; i < 6; i++) {
			string arg = Locale.Get("GUI_ITEM_" + (CitizenData.SocialGroup)i);
			num = (m_player.m_playerData.m_companyData.m_reputations[i] * 100 >> 20);
			text = text + "\n" + string.Format(format, arg, GetReputationColor(num) + Locale.FormatPercentage(num) + "[-]");
		}
		m_reputationTooltip.m_tooltipText = text;
	}
}
