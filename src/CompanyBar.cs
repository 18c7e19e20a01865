/*
 * Runs a company panel with four pages (cashflow, tickets, wages and loans) by switching which
 * area is active and filling that area's ControlGrid rows from the player's company data. Refresh
 * builds the selected page. LateUpdate calls Refresh every frame on the cashflow and loans pages
 * so their figures follow the game; the tickets and wages pages are filled only when Refresh is
 * called, as on a page change. Wage edits in WagesRow only arm m_wagesTimer, and one
 * SetWagesAction is sent half a second after the last edit, or at once when the page changes or
 * the panel is disabled. Loans are previewed and taken through CalculateLoanData, and taking one
 * holds the button off until the action manager's local lock clears.
 */
using UnityEngine;
using System;

public class CompanyBar : MonoBehaviour {
	public GameState m_gameState;
	public PlayerBase m_player;
	public UILabel m_titleLabel;
	public GameObject m_cashflowArea;
	public GameObject m_ticketArea;
	public GameObject m_wagesArea;
	public GameObject m_loansArea;
	public ControlGrid m_loansGrid;
	public MoneyEdit m_loanAmountEdit;
	public IntegerEdit m_loanDurationEdit;
	public UILabel m_loanInfoLabel;
	public Button m_takeLoanButton;
	public DialogWindow m_errorDialog;
	public InfoPanel m_helpPanel;
	/// <summary>
	/// Selects the page Refresh builds: cashflow, tickets, wages or loans. Any other value hides
	/// all four areas.
	/// </summary>
	public string m_page;
	public AudioClip m_takeLoanSound;
	public AudioClip m_modifySound;
	/// <summary>
	/// Negative while wage edits are pending. WagesRow sets it to -0.5, LateUpdate counts it up by
	/// frame time, and SetWages runs when it reaches zero, so a burst of edits yields one action.
	/// </summary>
	[NonSerialized] public float m_wagesTimer;
	
	public void Refresh() {
		if(m_page == "cashflow") {
			m_titleLabel.text = Locale.Get("GUI_HINT_company-cashflow");
			
			m_cashflowArea.SetActiveRecursively(true);
			m_ticketArea.SetActiveRecursively(false);
			m_wagesArea.SetActiveRecursively(false);
			m_loansArea.SetActiveRecursively(false);
			
			ControlGrid controlGrid = m_cashflowArea.GetComponent<ControlGrid>();
			// Five fixed rows (first header, second header, misc row, totals header, totals row)
			// plus one per public-transport vehicle type. The types are counted with the same
			// filter the fill loop below uses, so ci never runs past the grid.
			controlGrid.m_number = 5;
			
			VehicleTypeDataStore[] vehicleTypeDataStores = DataStoreManager.vehicleTypeDataStores;
			foreach(VehicleTypeDataStore dataStore in vehicleTypeDataStores) {
				foreach(VehicleTypeDataStore.VehicleTypeInfo typeInfo in dataStore.m_vehicleTypeInfo) {
					if(typeInfo.m_typeObject.m_publicTransport) {
						controlGrid.m_number++;
					}
				}
			}
			
			controlGrid.Refresh();
			
			// Running totals for the totals row. Expenses are summed as the negative values stored
			// in the rows.
			long inc = 0;
			long exp = 0;
			
			int ci = 0;
			
			CashflowRow cashflowRow = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
			cashflowRow.m_titleString = null;
			cashflowRow.m_field1 = Locale.Get("GUI_CASHFLOW_TICKETS");
			cashflowRow.m_field2 = Locale.Get("GUI_CASHFLOW_ENERGY");
			cashflowRow.m_field3 = Locale.Get("GUI_CASHFLOW_MAINTENANCE");
			cashflowRow.m_field4 = Locale.Get("GUI_CASHFLOW_DRIVERS");
			cashflowRow.m_field5 = Locale.Get("GUI_CASHFLOW_TOTAL");
			cashflowRow.Refresh();
			
			foreach(VehicleTypeDataStore dataStore in vehicleTypeDataStores) {
				foreach(VehicleTypeDataStore.VehicleTypeInfo typeInfo in dataStore.m_vehicleTypeInfo) {
					if(typeInfo.m_typeObject.m_publicTransport) {
						CashflowRow cashflowRow2 = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
						
						CompanyVehicleTypeData typeData = m_player.m_playerData.m_companyData.m_vehicleTypeData[typeInfo.m_typeObject.m_loadIndex];
						
						cashflowRow2.m_titleString = typeInfo.m_typeObject.m_id;
						cashflowRow2.m_money1 = typeData.m_income;
						// The estimates are fixed point with 10 fractional bits, so >>10 drops
						// them to whole units before they are multiplied by the city's energy
						// prices. The result is negated to show as an expense.
						cashflowRow2.m_money2 = -(typeData.m_electricityEstimate >> 10) * m_gameState.m_cityManager.m_economyData.m_electricityPrice - (typeData.m_fuelEstimate >> 10) * m_gameState.m_cityManager.m_economyData.m_fuelPrice;
						cashflowRow2.m_money3 = -(typeData.m_maintenanceEstimate >> 10) * 3 * m_player.m_playerData.m_companyData.m_maintenanceWage / 1440;
						cashflowRow2.m_money4 = -(typeData.m_driverEstimate >> 10) * m_player.m_playerData.m_companyData.m_driverWage / 1440;
						
						inc += cashflowRow2.m_money1;
						exp += (cashflowRow2.m_money2 + cashflowRow2.m_money3 + cashflowRow2.m_money4);
						
						cashflowRow2.Refresh();
					}
				}
			}
			
			CashflowRow cashflowRowX = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
			cashflowRowX.m_titleString = null;
			cashflowRowX.m_field1 = Locale.Get("GUI_CASHFLOW_PENALTYFARES");
			cashflowRowX.m_field2 = Locale.Get("GUI_CASHFLOW_INSPECTORS");
			cashflowRowX.m_field3 = Locale.Get("GUI_CASHFLOW_INTERESTS");
			cashflowRowX.m_field4 = Locale.Get("GUI_CASHFLOW_REPAYMENTS");
			cashflowRowX.m_field5= Locale.Get("GUI_CASHFLOW_TOTAL");
			cashflowRowX.Refresh();
			
			// Same wage reference as the inspector row in WagesRow. The economy term is quartered
			// and clamped to ±500, so popLimit stays between 800 and 1800.
			long popLimit = 1300L + Mathf.Clamp(m_gameState.m_cityManager.m_economyData.m_economy >> 2, -500, 500);
		
			long cheaters = m_player.m_playerData.m_companyData.m_cheaters;
			long cheaters2 = cheaters;
			// cheaters2 is used only as a divisor, so a zero cheater count can't divide by zero.
			// cheaters itself stays zero, and the penalty fares come out as zero.
			if(cheaters2 == 0) {
				cheaters2 = 1;
			}
			
			long inspectorDelta = (m_player.m_playerData.m_companyData.m_inspectorWage << 10) / popLimit;
			
			// Keeps the caught share: what remains is cheaters*k/(k+1024), with k =
			// (inspectorCount<<35)/cheaters2, the same curve WagesRow shows as the catch rate.
			// With no inspectors k is 0 and cheaters drops to 0.
			cheaters -= (cheaters << 10) / ((((long)m_player.m_playerData.m_companyData.m_inspectorCount << (5 + 30)) / cheaters2 + 1024));
			// Scales the caught share again by m/(m+1024), with m = 5*inspectorDelta²>>10, so the
			// inspector wage relative to popLimit also counts. A zero wage leaves nothing.
			cheaters -= (cheaters << 10) / (((5L * inspectorDelta * inspectorDelta) >> 10) + 1024);
			
			long tInterests = 0;
			long tAmortizations = 0;
			
			CompanyLoanData[] loans = m_player.m_playerData.m_companyData.m_loans;
			if(loans != null) {
				for(int i = 0; i < loans.Length; i++) {
					long amortization2 = loans[i].m_weeklyPayment;
					
					// The constant is one week in m_timeLeft's units, the same divisor
					// CalculateLoanData uses to get weeks. With less than a week left, only that
					// fraction of the weekly payment is counted. (timeLeft<<10)/(week>>10) is the
					// fraction in 20-bit fixed point, so half a week gives about 524288, and after
					// >>20 the result is half the payment.
					if(loans[i].m_timeLeft < 10000000L * 60L * 60L * 24L * 7L) {
						amortization2 = ((loans[i].m_timeLeft << 10) / ((10000000L * 60L * 60L * 24L * 7L) >> 10) * amortization2) >> 20;
					}
					
					// One week of interest on the full loan amount, with the yearly rate split
					// over 52 weeks. It is capped at the payment so the repayment part can't go
					// negative.
					long interest2 = (loans[i].m_amount * loans[i].m_interest) / (52L * 10000L);
					if(interest2 > amortization2) {
						interest2 = amortization2;
					}
					
					tInterests += interest2;
					tAmortizations += (amortization2 - interest2);
				}
			}
			
			CashflowRow cashflowRow3 = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
			cashflowRow3.m_titleString = Locale.Get("GUI_CASHFLOW_MISC");
			// Penalty fares are the remaining caught cheaters scaled by 1000/2^20.
			cashflowRow3.m_money1 = ((cheaters * 1000L) >> 20);
			cashflowRow3.m_money2 = -(m_player.m_playerData.m_companyData.m_inspectorCount * m_player.m_playerData.m_companyData.m_inspectorWage * 7);
			cashflowRow3.m_money3 = -tInterests;
			cashflowRow3.m_money4 = -tAmortizations;
			
			inc += cashflowRow3.m_money1;
			exp += (cashflowRow3.m_money2 + cashflowRow3.m_money3 + cashflowRow3.m_money4);

			cashflowRow3.Refresh();
			
			CashflowRow cashflowRow5 = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
			cashflowRow5.m_titleString = null;
			cashflowRow5.m_field1 = Locale.Get("GUI_CASHFLOW_INCOME");
			cashflowRow5.m_field2 = null;
			cashflowRow5.m_field3 = null;
			cashflowRow5.m_field4 = Locale.Get("GUI_CASHFLOW_EXPENSES");
			cashflowRow5.m_field5 = Locale.Get("GUI_CASHFLOW_TOTAL");
			cashflowRow5.Refresh();
			
			CashflowRow cashflowRow4 = controlGrid.m_controls[ci++].GetComponent<CashflowRow>();
			// m_money2 and m_money3 are zeroed so that only income and expenses show, matching the
			// header above, which leaves those columns empty.
			cashflowRow4.m_titleString = Locale.Get("GUI_CASHFLOW_TOTAL");
			cashflowRow4.m_money1 = inc;
			cashflowRow4.m_money2 = 0;
			cashflowRow4.m_money3 = 0;
			cashflowRow4.m_money4 = exp;
			cashflowRow4.Refresh();
		}
		else if(m_page == "tickets") {
			m_titleLabel.text = Locale.Get("GUI_HINT_company-tickets");
			
			m_cashflowArea.SetActiveRecursively(false);
			m_ticketArea.SetActiveRecursively(true);
			m_wagesArea.SetActiveRecursively(false);
			m_loansArea.SetActiveRecursively(false);
			
			ControlGrid controlGrid = m_ticketArea.GetComponent<ControlGrid>();
			// One row per vehicle-type entry plus a final row for the general ticket prices.
			controlGrid.m_number = m_player.m_playerData.m_companyData.m_vehicleTypeData.Length + 1;
			
			controlGrid.Refresh();
			
			int ci = 0;
			
			foreach(CompanyVehicleTypeData vehicleTypeData in m_player.m_playerData.m_companyData.m_vehicleTypeData) {
				TicketPriceRow ticketPriceRow = controlGrid.m_controls[ci++].GetComponent<TicketPriceRow>();
				ticketPriceRow.m_ticketPrices = vehicleTypeData;
				ticketPriceRow.m_companyBar = this;
				ticketPriceRow.Refresh();
			}
			
			TicketPriceRow ticketPriceRowX = controlGrid.m_controls[ci++].GetComponent<TicketPriceRow>();
			ticketPriceRowX.m_ticketPrices = m_player.m_playerData.m_companyData.m_generalVehicleTypeData;
			ticketPriceRowX.m_companyBar = this;
			ticketPriceRowX.Refresh();
		}
		else if(m_page == "wages") {
			m_titleLabel.text = Locale.Get("GUI_HINT_company-wages");
			
			m_cashflowArea.SetActiveRecursively(false);
			m_ticketArea.SetActiveRecursively(false);
			m_wagesArea.SetActiveRecursively(true);
			m_loansArea.SetActiveRecursively(false);
			
			ControlGrid controlGrid = m_wagesArea.GetComponent<ControlGrid>();
			controlGrid.m_number = 3;
			
			controlGrid.Refresh();
			
			// The row index becomes m_type, and SetWages relies on this order: 0 drivers, 1
			// maintenance, 2 inspectors.
			for(int i = 0; i < 3; i++) {
				WagesRow wagesRow = controlGrid.m_controls[i].GetComponent<WagesRow>();
				wagesRow.m_type = i;
				wagesRow.m_companyBar = this;
				wagesRow.Refresh();
			}
		}
		else if(m_page == "loans") {
			m_titleLabel.text = Locale.Get("GUI_HINT_company-loans");
			
			m_cashflowArea.SetActiveRecursively(false);
			m_ticketArea.SetActiveRecursively(false);
			m_wagesArea.SetActiveRecursively(false);
			m_loansArea.SetActiveRecursively(true);
	
			CompanyLoanData[] loans = m_player.m_playerData.m_companyData.m_loans;
	
			ControlGrid controlGrid = m_loansGrid;
			// A null loan list shows as an empty grid.
			controlGrid.m_number = loans != null ? loans.Length : 0;
			
			controlGrid.Refresh();
			
			for(int i = 0; i < controlGrid.m_number; i++) {
				LoanRow loanRow = controlGrid.m_controls[i].GetComponent<LoanRow>();
				loanRow.m_companyBar = this;
				loanRow.m_loan = loans[i];
				loanRow.Refresh();
			}
			
			int interest;
			long weeklyPayment;
			// Previews the loan described by the amount and duration edits. Weeks are converted to
			// m_timeLeft's units the same way OnTakeLoan does, so the preview matches what would
			// be taken.
			CalculateLoanData(m_loanAmountEdit.m_value, m_loanDurationEdit.m_value * 10000000L * 60L * 60L * 24L * 7L, out interest, out weeklyPayment);
			
			string s = Locale.FormatPercentageSmall(interest);
			// Wraps the rate in an NGUI color tag, stepping from green below 1000 to dark red at
			// 100000 and above. OnTakeLoan refuses rates over 100000.
			if(interest < 1000) {
				s = "[00EE00]" + s + "[-]";
			}
			else if(interest < 3000) {
				s = "[80EE00]" + s + "[-]";
			}
			else if(interest < 10000) {
				s = "[FFEE00]" + s + "[-]";
			}
			else if(interest < 50000) {
				s = "[FF8000]" + s + "[-]";
			}
			else if(interest < 100000) {
				s = "[FF0000]" + s + "[-]";
			}
			else {
				s = "[800000]" + s + "[-]";
			}
			
			m_loanInfoLabel.text = String.Format(Locale.Get("GUI_LOANS_LOAN_INFO2_PATTERN"), s, Locale.FormatMoneyLong(weeklyPayment));
			
		}
		else {
			m_cashflowArea.SetActiveRecursively(false);
			m_ticketArea.SetActiveRecursively(false);
			m_wagesArea.SetActiveRecursively(false);
			m_loansArea.SetActiveRecursively(false);
		}
	}
	
	void OnEnable() {
	}
	
	void LateUpdate() {
		// These two pages are rebuilt every frame so the figures and the loan preview track the
		// live state.
		if(m_page == "cashflow" || m_page == "loans") {
			Refresh();
			
			// While the local lock set by OnTakeLoan is held, the button stays disabled. It is
			// re-enabled on the first frame the lock is clear.
			if(m_gameState.m_actionManager.GetLocalLock()) {
				return;
			}
			
			m_takeLoanButton.Enabled = true;
		}
		else if(m_page == "wages") {
			// Counts a pending wage edit up toward zero. SetWages fires once, on the frame the
			// timer crosses zero.
			if(m_wagesTimer < 0.0f) {
				m_wagesTimer = m_wagesTimer + Time.deltaTime;
				
				if(m_wagesTimer >= 0.0f) {
					SetWages();
				}
			}
		}
	}
	
	void OnDisable() {
		if(m_page == "wages") {
			// Sends a pending wage edit at once so it isn't lost when the panel is disabled before
			// the timer ends.
			if(m_wagesTimer < 0.0f) {
				m_wagesTimer = 0.0f;
				SetWages();
			}
		}
	}
	
	void OnSelectPage(string page) {
		if(m_page == "wages") {
			// Leaving the wages page sends any pending edit first, because LateUpdate only counts
			// the timer while m_page is wages.
			if(m_wagesTimer < 0.0f) {
				m_wagesTimer = 0.0f;
				SetWages();
			}
		}
	
		m_page = page;
		Refresh();
	}
	
	void OnLoanChange() {
		m_player.PlayFeedbackSound(m_modifySound);
	}
	
	/// <summary>
	/// Computes the rate and weekly payment for a new loan of amount over time. The rate is the
	/// city's base rate, plus a debt term, plus 50 per week of duration, capped at 200000. The
	/// payment uses the annuity formula at a weekly rate of interest/520000.
	/// </summary>
	void CalculateLoanData(long amount, long time, out int interest, out long weeklyPayment) {
		CompanyLoanData[] loans = m_player.m_playerData.m_companyData.m_loans;
		
		long prevAmount = 0;
		if(loans != null) {
			for(int i = 0; i < loans.Length; i++) {
				prevAmount += loans[i].m_amount;
			}
		}
		
		// The debt term charges the growth in the cube of total debt, counted in units of 100000.
		// With no loans and an amount of 1000000, a1 is 10, and (1000-0)/(1000000/1250 = 800)
		// gives 1.
		long a1 = prevAmount + amount;
		prevAmount /= 100000;
		a1 /= 100000;
		
		long localInterest = (a1 * a1 * a1 - prevAmount * prevAmount * prevAmount) / (amount / 1250);
		
		// Company value is rounded to millions and clamped to 10..200. The debt term is multiplied
		// by 200/mult, so larger companies pay a lower debt term. A value of zero gives mult 10,
		// which turns 1 into 20.
		long mult = (m_player.m_playerData.m_companyData.m_companyValue + 500000) / 1000000;
		
		if(mult < 10) {
			mult = 10;
		}
		
		if(mult > 200) {
			mult = 200;
		}
		
		localInterest = (localInterest * 200) / mult;
		
		int weeks = (int)(time / (10000000L * 60L * 60L * 24L * 7L));
		
		interest = m_gameState.m_cityManager.m_economyData.m_interests;
		interest += (int)localInterest;
		interest += weeks * 50;
		
		interest = Mathf.Min(interest, 200000);
		
		float floatInterest = interest / 520000.0f;
		float years = Mathf.Pow(1.0f + floatInterest, weeks);
		
		// years holds (1+r)^weeks, so this is amount*r*(1+r)^n/((1+r)^n-1).
		weeklyPayment = (long)((years * floatInterest / (years - 1.0d)) * amount);
	}
	
	void OnTakeLoan() {
		CompanyLoanData cld = new CompanyLoanData();
		
		cld.m_amount = m_loanAmountEdit.m_value;
		cld.m_timeLeft = m_loanDurationEdit.m_value * 10000000L * 60L * 60L * 24L * 7L;
		
		CalculateLoanData(cld.m_amount, cld.m_timeLeft, out cld.m_interest, out cld.m_weeklyPayment);
		
		// Rates above 100000 are refused with the too-much-debt dialog.
		if(cld.m_interest > 100000) {
			m_errorDialog.CreateInstance(gameObject, "text=toomuchdebt");
		}
		else {
			// The loan action is queued only when m_gameState.m_loans is nonzero. The button is
			// disabled and the local lock set in either case, and LateUpdate re-enables the button
			// once the lock is clear.
			if(m_gameState.m_loans != 0) {
				m_gameState.m_actionManager.AddAction(new TakeLoanAction(cld, m_player));
				m_player.PlayFeedbackSound(m_takeLoanSound);
			}
			
			m_takeLoanButton.Enabled = false;
			m_gameState.m_actionManager.SetLocalLock();
		}
	}
	
	void OnHelp(string area) {
		m_helpPanel.CreateInstance("info=" + area);
	}
	
	/// <summary>
	/// Sends the three wage rows' edits as one action: driver wage and overcrowding, maintenance
	/// wage, and inspector wage and count. The rows are read by the grid positions Refresh
	/// assigned.
	/// </summary>
	void SetWages() {
		ControlGrid controlGrid = m_wagesArea.GetComponent<ControlGrid>();
		
		WagesRow driversRow = controlGrid.m_controls[0].GetComponent<WagesRow>();
		WagesRow maintenanceRow = controlGrid.m_controls[1].GetComponent<WagesRow>();
		WagesRow inspectorRow = controlGrid.m_controls[2].GetComponent<WagesRow>();
		
		m_gameState.m_actionManager.AddAction(new SetWagesAction(driversRow.m_wageEdit.m_value, driversRow.m_countEdit.m_value, maintenanceRow.m_wageEdit.m_value, inspectorRow.m_wageEdit.m_value, inspectorRow.m_countEdit.m_value, m_player));
	}
}
