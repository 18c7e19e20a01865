using System;
using ColossalFramework;

/// <summary>
/// Class for holding economy-related variables, i.e. interests, taxes, and market prices.
/// </summary>
/// <threadsafety>Methods are not thread safe.</threadsafety>
[System.Serializable]
public class EconomyData : IDataContainer
{

	/// <summary>
	/// Citizen income tax.
	/// </summary>
	public int m_economy = 100;

	/// <summary>
	/// Company income tax.
	/// </summary>
	public int m_interests = 150;

	/// <summary>
	/// Electric market price.
	/// </summary>
	public long m_electricityPrice = 100;

	/// <summary>
	/// Fuel market price.
	/// </summary>
	public long m_fuelPrice = 150;

	/// <summary>
	/// Current economy income.
	/// </summary>
	public int m_delta;

	/// <summary>
	/// Current interest factor for generating interest income.
	/// </summary>
	public int m_interestFactor = 1024;

	/// <summary>
	/// Current electric market factor.
	/// </summary>
	public int m_electricityFactor = 256;

	/// <summary>
	/// Current fuel market factor.
	/// </summary>
	public int m_fuelFactor = 256;

	/// <summary>
	/// Save the economy data
	/// </summary>
	/// <param name="s">Serializer to write data to</param>
	public void Serialize(DataSerializer s)
	{
		// Field order here must match Deserialize exactly; values carry no tags, so a reordering
		// misreads every following field.
		s.WriteInt32(m_economy);
		s.WriteInt32(m_interests);
		// Prices are written as 64-bit values and the rest as 32-bit; the read calls must use the
		// same widths.
		s.WriteLong64(m_electricityPrice);
		s.WriteLong64(m_fuelPrice);
		s.WriteInt32(m_delta);
		s.WriteInt32(m_interestFactor);
		s.WriteInt32(m_electricityFactor);
		s.WriteInt32(m_fuelFactor);
	}

	/// <summary>
	/// Load the economy data
	/// </summary>
	/// <param name="s">Serializer to read data from</param>
	public void Deserialize(DataSerializer s)
	{

		// Reads replace the field initializers entirely, so those defaults apply only to objects
		// that are never loaded.
		m_economy = s.ReadInt32();
		m_interests = s.ReadInt32();
		m_electricityPrice = s.ReadLong64();
		m_fuelPrice = s.ReadLong64();
		m_delta = s.ReadInt32();
		m_interestFactor = s.ReadInt32();
		m_electricityFactor = s.ReadInt32();
		m_fuelFactor = s.ReadInt32();
	}

	/// <summary>
	/// No references need resolving after load, so this is left empty.
	/// </summary>
	public void AfterDeserialize( DataSerializer s )
	{
	}
}
