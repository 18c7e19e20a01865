// The scene table, continued: the lobby dialog's prefab as its file holds it: a company slot
// prefab for each number of players a company can have (one to four), holding that many player
// slots, the ready checkbox that tells the dialog, its error and confirm dialogs; the lobby that the
// multiplayer end dialog opens for the next game; the find game dialog's row of a game found at
// an address, which selects it, and its buttons for an address and a new search.
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterNetwork()
	{
		s_prefabs[typeof(LobbyDialog)] = delegate(Component c)
		{
			LobbyDialog lobby = (LobbyDialog)c;
			lobby.m_companyPrefabs = new LobbyCompanySlot[4];
			for (int players = 1; players <= 4; players++)
			{
				GameObject company = Placeholders.Prefab("companySlot" + players, new System.Type[] { typeof(BoxCollider), typeof(LobbyCompanySlot) });
				LobbyCompanySlot slot = company.GetComponent<LobbyCompanySlot>();
				slot.m_playerSlots = new LobbyPlayerSlot[players];
				for (int i = 0; i < players; i++)
				{
					GameObject player = Placeholders.Prefab("playerSlot" + i, new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(LobbyPlayerSlot) });
					player.transform.parent = company.transform;
					// An empty slot's button joins its company.
					Checkbox join = player.GetComponent<Checkbox>();
					join.eventReceiver = company;
					join.functionName = "OnPlayerPress";
					join.parameter = i.ToString();
					join.startsChecked = false;
					slot.m_playerSlots[i] = player.GetComponent<LobbyPlayerSlot>();
				}
				lobby.m_companyPrefabs[players - 1] = slot;
			}
			lobby.m_readyCheckbox.eventReceiver = lobby.gameObject;
			lobby.m_readyCheckbox.functionName = "OnReadyPressed";
			lobby.m_readyCheckbox.startsChecked = false;
			if (!(lobby.m_errorDialog is ErrorDialog))
				lobby.m_errorDialog = Prefab<ErrorDialog>("errorDialog");
			if (!(lobby.m_confirmDialog is ConfirmDialog))
				lobby.m_confirmDialog = Prefab<ConfirmDialog>("confirmDialog");
		};
		s_prefabs[typeof(FindgameDialog)] = delegate(Component c)
		{
			FindgameDialog find = (FindgameDialog)c;
			GameObject row = Placeholders.Prefab("gameRow", new System.Type[] { typeof(BoxCollider), typeof(Checkbox), typeof(Tooltip), typeof(FindgameDialogRow) });
			row.GetComponent<Checkbox>().functionName = "OnSelectGame";
			row.GetComponent<Checkbox>().startsChecked = false;
			find.m_gamesArea.m_prefab = row;
			Wire(find, "playersDropdown", "OnPlayerNumChange");
			foreach (string handler in new string[] { "OnManualAddress", "OnRefresh" })
				AddButton(find, handler.Substring(2), handler);
		};
		s_prefabs[typeof(MultiplayerEndDialog)] = delegate(Component c)
		{
			((MultiplayerEndDialog)c).m_lobbyDialogPrefab = Placeholders.Prefab("LobbyDialog", new System.Type[] { typeof(UIPanel), typeof(LobbyDialog) }).GetComponent<LobbyDialog>();
		};
	}
}
