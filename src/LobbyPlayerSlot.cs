/*
 * Shows one lobby seat: either an empty seat with a join prompt, or a networked player's name,
 * ready state and composed portrait. LobbyDialog assigns m_playerIndex and m_enableJoin each
 * frame, then calls Refresh, which reads the player from the Networking singleton.
 */
using System;
using UnityEngine;

public class LobbyPlayerSlot : MonoBehaviour
{
	public UILabel m_nameLabel;
	public UILabel m_readyLabel;
	public UILabel m_buttonLabel;
	public UITexture m_portraitTexture;
	/// <summary>
	/// Index into Networking's player array; -1 marks an empty seat.
	/// </summary>
	public int m_playerIndex = -1;
	public int m_lastPlayerIndex = -1;
	public bool m_enableJoin = true;
	private Checkbox m_checkbox;
	private PersonDataStore.PersonInfo m_person;

	/// <summary>
	/// Clones the portrait material so setting textures and colours on one seat does not change the
	/// shared material of the others.
	/// </summary>
	private void Initialize()
	{
		this.m_portraitTexture.material = (Material)UnityEngine.Object.Instantiate(this.m_portraitTexture.material);
		this.m_checkbox = base.GetComponent<Checkbox>();
	}

	public void Refresh()
	{
		// The checkbox reference doubles as the initialized flag, so setup runs on the first
		// Refresh.
		if (this.m_checkbox == null)
		{
			this.Initialize();
		}
		// Indexes outside the current player array are treated as an empty seat.
		if (this.m_playerIndex < 0 || this.m_playerIndex >= Singleton<Networking>.instance.m_players.Length)
		{
			this.m_nameLabel.text = string.Empty;
			this.m_readyLabel.text = string.Empty;
			this.m_buttonLabel.text = (this.m_enableJoin ? Locale.Get("MENU_LOBBY_JOIN_BUTTON") : string.Empty);
			this.m_portraitTexture.enabled = false;
			this.m_checkbox.isChecked = false;
			this.m_checkbox.enabled = this.m_enableJoin;
			this.m_checkbox.Enabled = this.m_enableJoin;
		}
		else
		{
			Networking.Player player = Singleton<Networking>.instance.m_players[this.m_playerIndex];
			this.m_nameLabel.text = player.m_name;
			this.m_readyLabel.text = (player.m_ready ? Locale.Get("MENU_LOBBY_READY_LABEL") : string.Empty);
			this.m_buttonLabel.text = string.Empty;
			// Person info is looked up again only when the gender changes; gender 0 selects the
			// male set.
			if (this.m_person == null || (int)this.m_person.m_gender != player.m_gender)
			{
				this.m_person = DataStoreManager.GetPersonInfo((player.m_gender == 0) ? "player-male" : "player-female");
			}
			// The head style packs eight 4-bit part indexes, lowest bits first. Example: 0x321
			// gives head 1, hair 2, eyes 3 and 0 for the rest. Each index is clamped to the last
			// part available.
			int head = Mathf.Min(player.m_headStyle & 15, this.m_person.m_head.Length - 1);
			int hair = Mathf.Min(player.m_headStyle >> 4 & 15, this.m_person.m_hair.Length - 1);
			int eyes = Mathf.Min(player.m_headStyle >> 8 & 15, this.m_person.m_eyes.Length - 1);
			int eyeBrows = Mathf.Min(player.m_headStyle >> 12 & 15, this.m_person.m_eyeBrows.Length - 1);
			int mouth = Mathf.Min(player.m_headStyle >> 16 & 15, this.m_person.m_mouth.Length - 1);
			int moustache = Mathf.Min(player.m_headStyle >> 20 & 15, this.m_person.m_moustaches.Length - 1);
			int nose = Mathf.Min(player.m_headStyle >> 24 & 15, this.m_person.m_nose.Length - 1);
			int glasses = Mathf.Min(player.m_headStyle >> 28 & 15, this.m_person.m_glasses.Length - 1);
			int shirt = Mathf.Min(player.m_clothStyle, this.m_person.m_shirt.Length - 1);
			this.m_portraitTexture.material.SetTexture("_MainTex", this.m_person.m_head[head]);
			this.m_portraitTexture.material.SetTexture("_MaskTex", this.m_person.m_headMask[head]);
			this.m_portraitTexture.material.SetTexture("_MainTexB", this.m_person.m_hair[hair]);
			this.m_portraitTexture.material.SetTexture("_MaskTexB", this.m_person.m_hairMask[hair]);
			this.m_portraitTexture.material.SetTexture("_MainTexC", this.m_person.m_eyes[eyes]);
			this.m_portraitTexture.material.SetTexture("_MainTexD", this.m_person.m_eyeBrows[eyeBrows]);
			this.m_portraitTexture.material.SetTexture("_MainTexE", this.m_person.m_mouth[mouth]);
			this.m_portraitTexture.material.SetTexture("_MainTexF", this.m_person.m_moustaches[moustache]);
			this.m_portraitTexture.material.SetTexture("_MaskTexF", this.m_person.m_moustachesMask[moustache]);
			this.m_portraitTexture.material.SetTexture("_MainTexG", this.m_person.m_nose[nose]);
			this.m_portraitTexture.material.SetTexture("_MainTexH", this.m_person.m_glasses[glasses]);
			this.m_portraitTexture.material.SetTexture("_MainTexI", this.m_person.m_shirt[shirt]);
			this.m_portraitTexture.material.SetTexture("_MaskTexI", this.m_person.m_shirtMask[shirt]);
			this.m_portraitTexture.material.SetColor("_MaskedColorB0", FixedMath.ConvertColor((uint)player.m_skinColor));
			this.m_portraitTexture.material.SetColor("_MaskedColorG0", FixedMath.ConvertColor((uint)player.m_hairColor));
			this.m_portraitTexture.material.SetColor("_MaskedColorR1", FixedMath.ConvertColor((uint)player.m_shirtColor));
			this.m_portraitTexture.material.SetColor("_MaskedColorB1", FixedMath.ConvertColor((uint)player.m_hatColor));
			this.m_portraitTexture.enabled = true;
			// An occupied seat is checked only for the local player and is never clickable.
			this.m_checkbox.isChecked = player.m_local;
			this.m_checkbox.enabled = false;
			this.m_checkbox.Enabled = false;
		}
	}
}
