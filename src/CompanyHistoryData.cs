/*
 * Groups one company's history series by name, keeping a reference to the owning company.
 */
using System.Collections.Generic;

public class CompanyHistoryData
{
	public CompanyData m_company;

	public Dictionary<string, HistoryData> m_historyData;

	public CompanyHistoryData(CompanyData company)
	{
		m_company = company;
		m_historyData = new Dictionary<string, HistoryData>();
	}
}
