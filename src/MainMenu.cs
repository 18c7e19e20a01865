/*
 * The main menu screen: it builds menu pages from the "mainmenu" entry of the data store, animates
 * the logo and items, fades the menu music and reacts to Steam state. Start runs Initialize, or
 * Initialize2 while a language must be chosen, and Update keeps calling them until BundlesManager
 * reports Complete. SetPage lays out one page through AddObject and then dispatches the next
 * queued name from PopTransition. Buttons get this object as target and the item's action as event
 * name, and the handler methods below fill SessionData before loading the "Loading" scene.
 */
using UnityEngine;
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Globalization;
using ManagedSteam.SteamTypes;

public class MainMenu : MonoBehaviour
{
	/// <summary>
	/// Static, so it is shared across instances. When set, Start hides the camera and items, Update
	/// never turns them back on, music fades out and the feed window stays off.
	/// </summary>
	public static bool m_mainMenuHidden = false;

	public GameObject m_itemsArea;
	public GameObject m_dividerPrefab;
	public GameObject m_itemPrefab;
	public GameObject m_buttonPrefab;
	public GameObject m_labelPrefab;
	public Camera m_menuCamera;
	public UILabel m_versionLabel;
	public CreditsScroller m_creditsScroller;
	public BackgroundScaler m_background;
	public UITexture m_logo;
	public AudioSource m_musicSource;

	public LanguageDialog m_languageDialog;
	public ErrorDialog m_errorDialog;
	public LobbyDialog m_lobbyDialog;

	public AudioSource m_audioSource;
	public FeedWindow m_feedWindow;

	private MenuDataStore.Menu m_mainMenu;
	/// <summary>
	/// Queue of item names taken from SessionData in Start and consumed from the front by
	/// PopTransition. It is cleared when a lobby invite is joined.
	/// </summary>
	private string[] m_menuTransition;
	/// <summary>
	/// Current music fade level from 0 to 1. SetVolume multiplies it by the settings volume.
	/// </summary>
	private float m_musicVolume;
	private bool m_languageDialogOpen;
	private bool m_failedDialogOpen;
	/// <summary>
	/// Set in Start to true outside the editor. When true, a Steam failure shows the error dialog
	/// and Initialize does not build the main page.
	/// </summary>
	[System.NonSerialized] private bool m_quitOnFail;
	/// <summary>
	/// Seconds since the menu started; it drives the background sway and the logo intro.
	/// </summary>
	private float m_timer;
	/// <summary>
	/// Advances 40 units per second once the logo intro ends. Item i fades in while it goes from i
	/// to i+1, so one item appears every 25 ms. It is reset to 0 only when the page name changes.
	/// </summary>
	private float m_pageTimer;
	/// <summary>
	/// Objects of the current page in top-to-bottom order, dividers included. SetPage destroys them
	/// on rebuild.
	/// </summary>
	private ArrayList m_items;
	private string m_page;

	void OnLinkPress(string url)
	{
		Application.OpenURL(url);
	}

	/// <summary>
	/// If the menu data is not loaded yet, it sets the Global and Menu bundle groups and leaves
	/// m_mainMenu null, so Update calls this again once bundles are complete. Otherwise it loads
	/// the music and shows "main" unless Steam failed with m_quitOnFail set.
	/// </summary>
	void Initialize()
	{
		m_mainMenu = DataStoreManager.GetMenu("mainmenu");
		if(m_mainMenu == null)
		{
			BundlesManager.SetGroups(new string[] { "Global", "Menu" }, false);
		}
		else
		{
			m_musicSource.clip = DataStoreManager.GetAudioInfo("menu-music").LoadClip();
			if(!SteamManager.instance.Failed || !m_quitOnFail)
			{
				SetPage("main");
			}
		}
	}

	/// <summary>
	/// Same menu lookup for the language-selection path, without loading music or building a page.
	/// </summary>
	void Initialize2()
	{
		m_mainMenu = DataStoreManager.GetMenu("mainmenu");
		if(m_mainMenu == null)
		{
			BundlesManager.SetGroups(new string[] { "Global", "Menu" }, false);
		}
	}

	/// <summary>
	/// Detaches the clip from the source before destroying it, so the source never holds a
	/// destroyed clip.
	/// </summary>
	void OnDestroy()
	{
		if(m_musicSource != null)
		{
			AudioClip music = m_musicSource.clip;
			m_musicSource.clip = null;
			if(music != null)
			{
				Destroy(music);
			}
		}
	}

	void Start()
	{
		if(m_mainMenuHidden)
		{
			m_menuCamera.enabled = false;
			m_menuCamera.GetComponent<UICamera>().enabled = false;
			m_itemsArea.gameObject.SetActiveRecursively(false);
		}
		// The version is packed in decimal pairs; for example 1020300 gives 1020300/1000000 = 1,
		// 1020300/10000 % 100 = 2 and 1020300/100 % 100 = 3, so "1.2.3". The last two digits are
		// not shown.
		m_versionLabel.text = string.Format("{0}.{1}.{2}", GameState.GAME_VERSION / 1000000u, GameState.GAME_VERSION / 10000u % 100u, GameState.GAME_VERSION / 100u % 100u);
		m_mainMenu = null;
		m_quitOnFail = !Application.isEditor;
		UnityEngine.Screen.lockCursor = false;
		UnityEngine.Screen.showCursor = true;
		// Clears the session copy so a transition queue is consumed only once.
		m_menuTransition = SessionData.m_menuTransition;
		SessionData.m_menuTransition = null;
		// Language selection takes priority. If Steam is neither ready nor failed, initialization
		// is left to Update.
		if(SettingsManager.selectLanguage)
		{
			Initialize2();
		}
		else if(SteamManager.instance.Ready || SteamManager.instance.Failed)
		{
			Initialize();
		}
	}

	void Update()
	{
		m_timer += Time.deltaTime;

		// The background sways with a period of 2π/0.05, about 126 seconds.
		m_background.m_offset = Mathf.Cos(m_timer * 0.05f);
		// Logo alpha stays 0 until 0.25 s, then ramps to 1 at 0.5 s.
		m_logo.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp(m_timer * 4.0f - 1.0f, 0.0f, 1.0f));
		if(m_timer < 0.625f)
		{
			// At t = 0.625, sin(2) × 1.1 ≈ 1.0, so the intro ends close to the fixed 660 × 300
			// size. Before 0.125 s the width is 0.
			float scale = Mathf.Sin(Mathf.Max(0.0f, m_timer * 4.0f - 0.5f)) * 1.1f;
			m_logo.transform.localScale = new Vector3(660.0f * scale, 200.0f + 100.0f * scale, 1.0f);
		}
		else
		{
			m_logo.transform.localScale = new Vector3(660.0f, 300.0f, 1.0f);
		}

		if(m_items != null)
		{
			if(m_timer >= 0.6f)
			{
				float oldPageTimer = m_pageTimer;
				m_pageTimer += Time.deltaTime * 40.0f;
				// Item i changes alpha only while m_pageTimer is between i and i+1, so only items
				// from one before the old timer up to the new one need updating. For example, an
				// old value of 2.5 and a new value of 3.3 update items 1 to 3.
				int start = Mathf.Max(0, (int)(oldPageTimer - 1.0f));
				int end = Mathf.Min((int)m_pageTimer, m_items.Count - 1);
				for(int i = start; i <= end; i++)
				{
					GameObject item = m_items[i] as GameObject;
					UIWidget[] widgets = item.GetComponentsInChildren<UIWidget>();
					foreach(var widget in widgets)
					{
						widget.color = new Color(1.0f, 1.0f, 1.0f, Mathf.Clamp(m_pageTimer - i, 0.0f, 1.0f));
					}
				}
			}
		}
		
		// Waits for bundles, opens the language dialog once, and shows the menu camera if it is
		// off. OnLanguageSet later switches to the Steam path.
		if(SettingsManager.selectLanguage)
		{
			if(m_mainMenu == null)
			{
				if(!BundlesManager.Complete)
				{
					return;
				}
				Initialize2();
			}

			if(!m_languageDialogOpen)
			{
				m_languageDialogOpen = true;
				m_languageDialog.CreateInstance(this.gameObject, string.Empty);
			}

			if(!m_menuCamera.enabled && !m_mainMenuHidden)
			{
				m_menuCamera.enabled = true;
				m_menuCamera.GetComponent<UICamera>().enabled = true;
				m_itemsArea.gameObject.SetActiveRecursively(true);
			}
		}
		else if(SteamManager.instance.Ready || SteamManager.instance.Failed)
		{
			if(m_mainMenu == null)
			{
				if(!BundlesManager.Complete)
				{
					return;
				}
				Initialize();
			}

			// Fills empty names: the Steam persona name, or a localized default when Steam failed.
			// The company name format receives the player name as its first argument.
			if(SettingsManager.playerName == null || SettingsManager.playerName == string.Empty)
			{
				if(!SteamManager.instance.Failed)
				{
					SettingsManager.playerName = SteamManager.instance.SteamInterface.Friends.GetPersonaName();
				}
				else
				{
					SettingsManager.playerName = Locale.Get("MENU_DEFAULT_PLAYER");
				}
			}
			if(SettingsManager.companyName == null || SettingsManager.companyName == string.Empty)
			{
				SettingsManager.companyName = String.Format(Locale.Get("MENU_DEFAULT_COMPANY"), SettingsManager.playerName);
			}

			if(!m_menuCamera.enabled && !m_mainMenuHidden)
			{
				m_menuCamera.enabled = true;
				m_menuCamera.GetComponent<UICamera>().enabled = true;
				m_itemsArea.gameObject.SetActiveRecursively(true);
			}

			// Music fades toward full volume only when enabled, the menu is shown and the credits
			// are inactive. At 0.5 per second a full fade takes 2 seconds.
			if(SettingsManager.playMainmenuMusic && !m_mainMenuHidden && !m_creditsScroller.gameObject.active)
			{
				SetVolume(m_musicSource, 1f, SettingsManager.musicVolume, 0.5f, ref m_musicVolume);
			}
			else
			{
				SetVolume(m_musicSource, 0f, SettingsManager.musicVolume, 0.5f, ref m_musicVolume);
			}

			m_feedWindow.SetActive(!m_mainMenuHidden && !m_creditsScroller.gameObject.active);

			// The error dialog is created once; its ok action is OnQuitGame.
			if(SteamManager.instance.Failed && m_quitOnFail)
			{
				if(!m_failedDialogOpen)
				{
					m_failedDialogOpen = true;
					m_errorDialog.CreateInstance(this.gameObject, "text=steamfailed,ok=OnQuitGame");
				}
			}
			else if(!SteamManager.instance.Failed && SteamManager.instance.InviteAccepted != SteamID.Invalid)
			{
				// Resetting the invite to Invalid makes it handled only once. The lobby "address"
				// data is split on ':' into host, port and an optional third part passed as guid.
				// Fewer than two parts is only logged.
				SteamID lobby = SteamManager.instance.InviteAccepted;
				SteamManager.instance.InviteAccepted = SteamID.Invalid;
				AllaNia.Log(LogLevel.Core, "Attempting to join lobby: " + lobby.AsUInt64);
				string lobbyAddress = SteamManager.instance.SteamInterface.Matchmaking.GetLobbyData(lobby, "address");
				string[] addresses = Utilities.StringSplit(lobbyAddress, ':');
				if(addresses.Length >= 3)
				{
					// Pending transitions are dropped so they do not run alongside the lobby.
					m_menuTransition = null;
					string options = "address=" + addresses[0] + ",port=" + addresses[1] + ",guid=" + addresses[2];
					m_lobbyDialog.CreateInstance(null, options);
				}
				else if(addresses.Length >= 2)
				{
					m_menuTransition = null;
					string options = "address=" + addresses[0] + ",port=" + addresses[1];
					m_lobbyDialog.CreateInstance(null, options);
				}
				else
				{
					AllaNia.Error(LogLevel.Core, "Invalid lobby address: " + lobbyAddress);
				}
			}

			if(SettingsManager.GetKeyDown(KeyCode.Escape))
			{
				// Escape cancels the direct child of the "DialogWindows" object with the smallest
				// local z. Receivers without OnCancel are ignored.
				GameObject go = GameObject.FindGameObjectWithTag("DialogWindows");
				if(go != null)
				{
					Transform best = null;
					foreach(Transform obj in go.transform)
					{
						if(best == null || obj.localPosition.z < best.localPosition.z)
						{
							best = obj;
						}
					}
					if(best != null)
					{
						best.gameObject.SendMessage("OnCancel", SendMessageOptions.DontRequireReceiver);
					}
				}
			}
		}
	}

	/// <summary>
	/// Moves current toward the clamped target by fadeSpeed per second without overshoot; for
	/// example, 0.2 toward 1 at 0.5 with a 0.02 s frame gives 0.21. The volume is current × max,
	/// capped at 1. At or below 0.001 the source is paused, otherwise it is resumed.
	/// </summary>
	private void SetVolume(AudioSource source, float target, float max, float fadeSpeed, ref float current)
	{
		target = Mathf.Clamp(target, 0f, 1f);
		if(target < current)
		{
			current = Mathf.Max(target, current - Time.deltaTime * fadeSpeed);
		}
		else if(target > current)
		{
			current = Mathf.Min(target, current + Time.deltaTime * fadeSpeed);
		}

		source.volume = Mathf.Min(current * max, 1f);
		if(current <= 0.001f)
		{
			if(source.isPlaying)
			{
				source.Pause();
			}
		}
		else if(!source.isPlaying)
		{
			source.Play();
		}
	}

	/// <summary>
	/// Destroys the previous page objects and stacks new ones downward from the top of the
	/// container. Rebuilding the same page, as OnSettingsUpdated does, keeps m_pageTimer, so items
	/// appear at once instead of fading in again.
	/// </summary>
	public void SetPage(string page)
	{
		if(m_items == null)
		{
			m_items = new ArrayList();
		}
		else
		{
			foreach(GameObject go in m_items)
			{
				Destroy(go);
			}
			m_items.Clear();
		}

		float y = ((BoxCollider)m_itemsArea.collider).size.y * 0.5f;
		bool previousIsButton = false;
		if(page != m_page)
		{
			m_pageTimer = 0.0f;
			m_page = page;
		}
		var menu = m_mainMenu.m_subMenus[page];
		foreach(var item in menu.m_subMenus)
		{
			bool skipItem = false;
			// An item with a platform= option is skipped on Windows unless the value contains
			// "win", and on macOS unless it contains "osx". Other platforms show it.
			string[] options = Utilities.StringSplit(item.Value.m_item.m_options, ',');
			foreach(string option in options)
			{
				if(option.StartsWith("platform="))
				{
					string platform = option.Substring(9);
					if (Application.platform == RuntimePlatform.WindowsEditor ||
					    Application.platform == RuntimePlatform.WindowsPlayer ||
					    Application.platform == RuntimePlatform.WindowsWebPlayer)
					{
						if(!platform.Contains("win"))
						{
							skipItem = true;
						}
					}
					else if(Application.platform == RuntimePlatform.OSXPlayer ||
					        Application.platform == RuntimePlatform.OSXEditor ||
					        Application.platform == RuntimePlatform.OSXDashboardPlayer ||
					        Application.platform == RuntimePlatform.OSXWebPlayer)
					{
						if(!platform.Contains("osx"))
						{
							skipItem = true;
						}
					}
				}
			}

			if(skipItem)
			{
				continue;
			}
			else if(item.Value.m_item.m_name == "back")
			{
				GameObject obj = Instantiate(m_buttonPrefab) as GameObject;
				Button button = obj.GetComponent<Button>();
				button.m_target = this.gameObject;
				button.m_event = item.Value.m_item.m_action;
				button.m_object = item.Value.m_item;
				UILabel label = obj.GetComponentInChildren<UILabel>();
				label.text = Locale.Get("MENU_" + page + "-" + item.Value.m_item.m_name);
				AddObject(ref y, obj);
				previousIsButton = false;
			}
			else if(item.Value.m_item.m_action != string.Empty)
			{
				GameObject obj = Instantiate(m_itemPrefab) as GameObject;
				Button button = obj.GetComponent<Button>();
				button.m_target = this.gameObject;
				button.m_event = item.Value.m_item.m_action;
				button.m_object = item.Value.m_item;
				UILabel label = obj.GetComponentInChildren<UILabel>();
				label.text = Locale.Get("MENU_" + page + "-" + item.Value.m_item.m_name);
				// Action items get a divider above and below. A divider above is skipped after
				// another action item, so consecutive buttons share one divider.
				if(!previousIsButton)
				{
					AddObject(ref y, Instantiate(m_dividerPrefab) as GameObject);
				}
				AddObject(ref y, obj);
				AddObject(ref y, Instantiate(m_dividerPrefab) as GameObject);
				previousIsButton = true;
			}
			else if(item.Value.m_item.m_gameObject != null)
			{
				// Items with their own prefab are instantiated as is, without a label.
				GameObject obj = Instantiate(item.Value.m_item.m_gameObject) as GameObject;
				AddObject(ref y, obj);
				previousIsButton = false;
			}
			else
			{
				GameObject obj = Instantiate(m_labelPrefab) as GameObject;
				UILabel label = obj.GetComponentInChildren<UILabel>();
				label.text = Locale.Get("MENU_" + page + "-" + item.Value.m_item.m_name);
				AddObject(ref y, obj);
				previousIsButton = false;
			}
		}

		// After building, the next queued name is dispatched as its item's action. An OnPage
		// action re-enters SetPage, which pops the following name, so a queue walks through nested
		// pages.
		string transition = PopTransition();
		if(transition != null)
		{
			var submenu = menu.m_subMenus[transition];
			this.SendMessage(submenu.m_item.m_action, submenu.m_item, SendMessageOptions.DontRequireReceiver);
		}

		// Reapplies the area's current active state so that newly parented items match it, for
		// example staying inactive while the menu is hidden.
		m_itemsArea.gameObject.SetActiveRecursively(m_itemsArea.gameObject.active);
	}

	/// <summary>
	/// Returns the first queued name and copies the rest into a shorter array. After the last name
	/// it sets the queue to null, and it returns null when nothing is queued.
	/// </summary>
	private string PopTransition()
	{
		if(m_menuTransition != null && m_menuTransition.Length > 0)
		{
			string transition = m_menuTransition[0];
			if(m_menuTransition.Length > 1)
			{
				string[] tmp = m_menuTransition;
				m_menuTransition = new string[tmp.Length - 1];
				for(int i = 1; i < tmp.Length; i++)
				{
					m_menuTransition[i - 1] = tmp[i];
				}
			}
			else
			{
				m_menuTransition = null;
			}
			return transition;
		}
		return null;
	}

	/// <summary>
	/// Left-aligns o inside the container with its top at y, then lowers y by its height. For
	/// example, with a 400-wide container, y = 300 and a 200 × 50 item, the item lands at (-100,
	/// 275) and y becomes 250. Items start transparent when the page timer was just reset.
	/// </summary>
	private void AddObject(ref float y, GameObject o)
	{
		Vector3 size = ((BoxCollider)o.collider).size;
		Vector3 containerSize = ((BoxCollider)m_itemsArea.collider).size;
		o.transform.parent = m_itemsArea.transform;
		o.transform.localPosition = new Vector3(size.x * 0.5f - containerSize.x * 0.5f, y - size.y * 0.5f, 0.0f);
		o.transform.localScale = Vector3.one;
		if(m_pageTimer == 0.0f)
		{
			UIWidget[] widgets = o.GetComponentsInChildren<UIWidget>();
			foreach(var widget in widgets)
			{
				widget.color = new Color(1.0f, 1.0f, 1.0f, 0.0f);
			}
		}
		y -= size.y;

		m_items.Add(o);
	}
	
	/// <summary>
	/// The item's m_object field holds the page name.
	/// </summary>
	private void OnPage(MenuDataStore.MenuItemInfo item)
	{
		SetPage(item.m_object);
	}

	private void OnDialog(MenuDataStore.MenuItemInfo item)
	{
		// Any pending transition is passed to the dialog with its commas turned into '<' so the
		// option list still splits correctly. For example, options "a=1" with transition "x,y"
		// become "a=1,transition=x<y".
		var transition = PopTransition();
		if(item.m_gameObject != null)
		{
			var dialogPrefab = item.m_gameObject.GetComponent<DialogWindow>();
			if(dialogPrefab != null)
			{
				string options = item.m_options;
				if(transition != null)
				{
					if(options != string.Empty)
					{
						options += ",";
					}
					options += "transition=" + transition.Replace(',', '<');
				}
				dialogPrefab.CreateInstance(this.gameObject, options);
			}
		}
	}

	/// <summary>
	/// Nulling the menu makes Update take the Steam path and call Initialize once bundles are
	/// complete.
	/// </summary>
	private void OnLanguageSet()
	{
		SettingsManager.selectLanguage = false;
		m_mainMenu = null;
	}

	private void OnSettingsUpdated()
	{
		SetPage("main");
	}

	/// <summary>
	/// Commas in the map name are encoded as '&lt;' so the lobby option string stays splittable.
	/// </summary>
	private void OnLoadMultiplayer(string filename)
	{
		string map = Path.GetFileNameWithoutExtension(filename);
		string lobby = "iamhost,mapname=?" + map.Replace(',', '<');
		m_lobbyDialog.CreateInstance(null, lobby);
	}

	/// <summary>
	/// Parses comma-separated options, turning '&lt;' back into ','. Numeric values go through
	/// Int32.Parse, so a non-number throws before any session data is set. Rulesets are separated
	/// by '|'.
	/// </summary>
	private void OnStartSandbox(string option)
	{
		string filename = String.Empty;
		string[] rulesets = null;
		int growth = 100;
		int income = 100;
		int spend = 100;
		int objectives = 100;

		string[] options = Utilities.StringSplit(option, ',');
		foreach(string opt in options)
		{
			if(opt.StartsWith("filename="))
			{
				filename = opt.Substring(9).Replace('<', ',');
			}
			else if(opt.StartsWith("growth="))
			{
				growth = Int32.Parse(opt.Substring(7));
			}
			else if(opt.StartsWith("income="))
			{
				income = Int32.Parse(opt.Substring(7));
			}
			else if(opt.StartsWith("spend="))
			{
				spend = Int32.Parse(opt.Substring(6));
			}
			else if(opt.StartsWith("objectives="))
			{
				objectives = Int32.Parse(opt.Substring(11));
			}
			else if(opt.StartsWith("rulesets="))
			{
				rulesets = Utilities.StringSplit(opt.Substring(9).Replace('<', ','), '|');
			}
		}
		// An empty ruleset list is stored as null.
		if(rulesets != null && rulesets.Length == 0)
		{
			rulesets = null;
		}

		SessionData.m_editorMode = false;
		SessionData.m_mapToLoad = filename;
		SessionData.m_scenario = null;
		SessionData.m_multiPlayer = false;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = growth;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = spend;
		SessionData.m_incomeMultiplier = income;
		SessionData.m_randomObjectives = objectives;
		// Loans take the same value as the spend multiplier.
		SessionData.m_loans = spend;
		// The tutorial starts at step 0 only when enabled, otherwise -1.
		SessionData.m_tutorialStep = SettingsManager.playTutorial ? 0 : -1;
		SessionData.m_rulesetNames = rulesets;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	private void OnStartCampaign(string option)
	{
		// Only filename, scenario and income are read; all other session values use the defaults.
		string filename = String.Empty;
		string scenario = String.Empty;

		string[] options = Utilities.StringSplit(option, ',');
		int income = 100;
		foreach(string opt in options)
		{
			if(opt.StartsWith("filename="))
			{
				filename = opt.Substring(9).Replace('<', ',');
			}
			else if(opt.StartsWith("scenario="))
			{
				scenario = opt.Substring(9).Replace('<', ',');
			}
			else if(opt.StartsWith("income="))
			{
				income = Int32.Parse(opt.Substring(7));
			}
		}

		SessionData.m_editorMode = false;
		SessionData.m_mapToLoad = filename;
		SessionData.m_scenario = scenario;
		SessionData.m_multiPlayer = false;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = income;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_tutorialStep = SettingsManager.playTutorial ? 0 : -1;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	/// <summary>
	/// A saved game loads with default settings and no tutorial.
	/// </summary>
	private void OnLoadGame(string filename)
	{
		SessionData.m_editorMode = false;
		SessionData.m_mapToLoad = filename;
		SessionData.m_scenario = null;
		SessionData.m_multiPlayer = false;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = 100;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_tutorialStep = -1;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	private void OnStartEditor(MenuDataStore.MenuItemInfo item)
	{
		// Editor mode with no map to load.
		SessionData.m_editorMode = true;
		SessionData.m_multiPlayer = false;
		SessionData.m_mapToLoad = null;
		SessionData.m_scenario = null;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = 100;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_tutorialStep = -1;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	private void OnStartEditorMap(string filename)
	{
		SessionData.m_editorMode = true;
		SessionData.m_multiPlayer = false;
		SessionData.m_mapToLoad = filename;
		SessionData.m_scenario = null;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_tutorialStep = -1;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = 100;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	private void OnNewScenario(string filename)
	{
		SessionData.m_editorMode = true;
		SessionData.m_multiPlayer = false;
		SessionData.m_mapToLoad = filename;
		// Unlike OnStartEditorMap, the scenario is set to an empty string rather than null.
		SessionData.m_scenario = String.Empty;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_tutorialStep = -1;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = 100;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	private void OnLoadScenario(string filename)
	{
		// Files under the persistent Scenarios folder are referred to as "local/" plus the file
		// name without extension. Other paths are passed unchanged, and no map is set.
		if (filename.StartsWith(Application.persistentDataPath+"/Scenarios/")) {
			filename = "local/" + Path.GetFileNameWithoutExtension(filename);
		}
		SessionData.m_editorMode = true;
		SessionData.m_multiPlayer = false;
		SessionData.m_mapToLoad = String.Empty;
		SessionData.m_scenario = filename;
		SessionData.m_startingMoney = 10000000L;
		SessionData.m_loadingState = 0;
		SessionData.m_cityGrowth = 100;
		SessionData.m_goalType = 0;
		SessionData.m_goalTarget = 0;
		SessionData.m_tutorialStep = -1;
		SessionData.m_timelimit = 0;
		SessionData.m_spendMultiplier = 100;
		SessionData.m_incomeMultiplier = 100;
		SessionData.m_randomObjectives = 100;
		SessionData.m_loans = 100;
		SessionData.m_rulesetNames = null;
		SessionData.m_ruleset = null;
		Application.LoadLevel("Loading");
	}

	/// <summary>
	/// Hides the menu and shows the credits scroller. Update then fades the music out and hides the
	/// feed window because the credits are active.
	/// </summary>
	private void OnQuitGame()
	{
		GetComponent<UIPanel>().enabled = false;
		m_itemsArea.gameObject.SetActiveRecursively(false);
		m_creditsScroller.gameObject.SetActiveRecursively(true);
	}
	
	public void PlayFeedbackSound(AudioClip clip)
	{
		m_audioSource.PlayOneShot(clip);
	}
}
