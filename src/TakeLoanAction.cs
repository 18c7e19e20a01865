/*
 * Player action that adds a loan to the acting player's company and credits its amount, scaled by
 * the game's spend multiplier, to the company's money. The loan object is serialized whole,
 * through ISerializable or DataSerializer's object writer. ApplyAction gives it the next free
 * index before appending it to the company's loan array.
 */
using System;
using System.Runtime.Serialization;

[Serializable]
public class TakeLoanAction : ActionManager.PlayerAction
{
	public TakeLoanAction()
	{
	}

	public TakeLoanAction(CompanyLoanData loan, PlayerBase player) : base(player)
	{
		this.m_loan = loan;
	}

	protected TakeLoanAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_loan = (CompanyLoanData)info.GetValue("loan", typeof(CompanyLoanData));
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		info.AddValue("loan", this.m_loan);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteObject(this.m_loan);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		this.m_loan = (CompanyLoanData)s.ReadObject();
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
	}

	public override bool CheckAction(GameState gameState)
	{
		return this.m_loan != null;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying TakeLoanAction for player: " + this.m_player.m_playerData.m_name);
		CompanyLoanData[] loans = this.m_player.m_playerData.m_companyData.m_loans;
		// With no loans yet, the new loan becomes the only entry and gets index 1.
		if (loans == null)
		{
			CompanyLoanData[] loans2 = new CompanyLoanData[]
			{
				this.m_loan
			};
			this.m_loan.m_index = 1;
			this.m_player.m_playerData.m_companyData.m_loans = loans2;
		}
		else
		{
			// The index ends up one more than the highest existing index, e.g. existing indices 1
			// and 3 give 4; lower gaps are not reused.
			this.m_loan.m_index = 1;
			// The array grows by one for each loan, and the old entries are copied in order ahead
			// of the new one.
			CompanyLoanData[] array = new CompanyLoanData[loans.Length + 1];
			for (int i = 0; i < loans.Length; i++)
			{
				array[i] = loans[i];
				if (loans[i].m_index >= this.m_loan.m_index)
				{
					this.m_loan.m_index = loans[i].m_index + 1;
				}
			}
			array[loans.Length] = this.m_loan;
			this.m_player.m_playerData.m_companyData.m_loans = array;
		}
		// Credit is a percentage: amount 50000 with multiplier 120 adds 60000, and integer
		// division drops any fraction.
		this.m_player.m_playerData.m_companyData.m_money += this.m_loan.m_amount * gameState.m_spendMultiplier / 100L;
	}

	[NonSerialized]
	public CompanyLoanData m_loan;
}
