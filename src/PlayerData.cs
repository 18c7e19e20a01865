/*
 * Keeps one player's name, id, appearance choices, company name and logo, two colour values, an
 * index and company data, and moves them through a DataSerializer. Serialize and Deserialize walk
 * the fields in one fixed order and width with no keys in the stream, so the two methods must
 * change together. AfterDeserialize does nothing.
 */
using UnityEngine;
using System;

[Serializable]
public class PlayerData : IDataContainer
{
    public string m_name;
    public string m_id;

    public int m_gender;
    public int m_headStyle;
    public int m_clothStyle;
    public uint m_skinColor;
    public uint m_hairColor;
    public uint m_shirtColor;
    public uint m_hatColor;
    /// <summary>
    /// These two defaults only last for objects that are never read back, since Deserialize
    /// overwrites both colours.
    /// </summary>
    public uint m_color1 = 0xffff0000;
    public uint m_color2 = 0xff0000ff;

    public void Serialize(DataSerializer s)
    {
        s.WriteUniqueString(m_name);
        s.WriteUniqueString(m_id);
        // Gender and m_index use the 8-bit writer, so Deserialize must read each of them with
        // ReadInt8 at the same position.
        s.WriteInt8(m_gender);
        s.WriteInt32(m_headStyle);
        s.WriteInt32(m_clothStyle);
        s.WriteUInt32(m_skinColor);
        s.WriteUInt32(m_hairColor);
        s.WriteUInt32(m_shirtColor);
        s.WriteUInt32(m_hatColor);
        // The company fields are declared at the end of the class but sit in the stream between
        // the hat colour and the two colours.
        s.WriteUniqueString(m_companyName);
        s.WriteUniqueString(m_companyLogo);
        s.WriteUInt32(m_color1);
        s.WriteUInt32(m_color2);
        s.WriteInt8(m_index);
        s.WriteObject(m_companyData);
    }

    public void Deserialize(DataSerializer s)
    {
        m_name = s.ReadUniqueString();
        // Streams with an older format version carry no id, so the id is set to the name.
        if (s.dataFormatVersion >= 2013021400)
            m_id = s.ReadUniqueString();
        else
            m_id = m_name;
        m_gender = s.ReadInt8();
        m_headStyle = s.ReadInt32();
        m_clothStyle = s.ReadInt32();
        m_skinColor = s.ReadUInt32();
        m_hairColor = s.ReadUInt32();
        m_shirtColor = s.ReadUInt32();
        m_hatColor = s.ReadUInt32();
        m_companyName = s.ReadUniqueString();
        m_companyLogo = s.ReadUniqueString();
        m_color1 = s.ReadUInt32();
        m_color2 = s.ReadUInt32();
        m_index = s.ReadInt8();
        m_companyData = (CompanyData)s.ReadObject();
    }

    public void AfterDeserialize(DataSerializer s)
    {

    }

    public string m_companyName;
    public string m_companyLogo;
    public int m_index;

    public CompanyData m_companyData;
}
