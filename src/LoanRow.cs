/*
 * Fills one row of the loans page with the loan's index, amount, weeks left, rate and weekly
 * payment. CompanyBar sets m_loan and m_companyBar before calling Refresh.
 */
using UnityEngine;
using System;

public class LoanRow : MonoBehaviour {
	public UILabel m_titleLabel;
	public UILabel m_infoLabel;
	[NonSerialized] public CompanyBar m_companyBar;
	[NonSerialized] public CompanyLoanData m_loan;
	
	void Awake() {
	}
	
	public void Refresh() {
		m_titleLabel.text = String.Format(Locale.Get("GUI_LOANS_LOAN_TITLE_PATTERN"), m_loan.m_index);
		
		// Weeks left are truncated by integer division, so a loan with less than a week remaining
		// shows 0.
		string leftText = String.Format(Locale.Get("GUI_LOANS_LOAN_INFO1_PATTERN"), Locale.FormatMoneyLong(m_loan.m_amount), m_loan.m_timeLeft / (10000000L * 60L * 60L * 24L * 7L));
		string rightText = String.Format(Locale.Get("GUI_LOANS_LOAN_INFO2_PATTERN"), Locale.FormatPercentageSmall(m_loan.m_interest), Locale.FormatMoneyLong(m_loan.m_weeklyPayment));
		
		m_infoLabel.text  = leftText + "\n" + rightText;
	}
}
