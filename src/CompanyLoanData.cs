/*
 * Stores one loan's numbers in public fields and saves or loads them through a DataSerializer.
 * Deserialize must read the fields in the same order and at the same widths (int or long) that
 * Serialize writes them. If one differs, every later field is read from the wrong bytes.
 */
using System;

[Serializable]
public class CompanyLoanData : IDataContainer
{
    public CompanyLoanData()
    {
    }

    public void Serialize(DataSerializer s)
    {
		s.WriteInt32(this.m_index);
        s.WriteLong64(this.m_amount);
        s.WriteLong64(this.m_timeLeft);
        s.WriteInt32(this.m_interest);
        s.WriteLong64(this.m_weeklyPayment);
        s.WriteLong64(this.m_pendingAmount);
    }

    public void Deserialize(DataSerializer s)
    {
		this.m_index = s.ReadInt32();
        this.m_amount = s.ReadLong64();
        this.m_timeLeft = s.ReadLong64();
        this.m_interest = s.ReadInt32();
        this.m_weeklyPayment = s.ReadLong64();
        this.m_pendingAmount = s.ReadLong64();
    }

    public void AfterDeserialize(DataSerializer s)
    {
    }

	public int m_index;

    public long m_amount;

    public long m_timeLeft;

    public int m_interest;

    public long m_weeklyPayment;

    public long m_pendingAmount;
}
