using System;
using UnityEngine;

public class IconBarButton : MonoBehaviour
{
	public UISprite m_icon;
	public UITexture m_texture;
	public UILabel m_label;
	public Checkbox m_checkbox;
	public IconBarSubMenu m_parentMenu;
	public IconBarSubMenu m_subMenu;
	public GameObject panel;
	public string m_menu;
	public string m_action;
	public string m_id;
	public string m_fullId;
	public bool m_checkPanel;
	public bool m_showLabel;
	public int m_lastTutorialState;
	[NonSerialized]
	public MenuDataStore.Menu m_menuItem;
	
	public void Awake()
	{
		this.Refresh();
	}
	
	public void Refresh()
	{
		if (this.m_menu != string.Empty && this.m_menuItem == null)
		{
			this.m_menuItem = DataStoreManager.GetMenu(this.m_menu);
		}
		bool flag = true;
		if (this.m_menuItem != null && this.m_menuItem.m_item != null)
		{
			// Unlocked when the item has no tutorial gate (-1), no tutorial is running (-1), or
			// the current step has reached the gate. A gate of 0 keeps the item locked for as long
			// as a tutorial runs, because 0 is excluded from the reached-step test.
			flag = (this.m_menuItem.m_item.m_tutorialState == -1 || SessionData.m_tutorialStep == -1 || (SessionData.m_tutorialStep >= this.m_menuItem.m_item.m_tutorialState && this.m_menuItem.m_item.m_tutorialState != 0));
			if (flag && this.m_id == "loans")
			{
				GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
				GameState component = gameObject.GetComponent<GameState>();
				flag = (component.m_loans != 0);
			}
			if (flag && this.m_menuItem.m_item.m_subMenu2 == "landmarks")
			{
				if (SessionData.m_multiPlayer)
				{
					flag = false;
				}
				else
				{
					GameObject gameObject2 = GameObject.FindGameObjectWithTag("GameState");
					GameState component2 = gameObject2.GetComponent<GameState>();
					LandmarkData[] landmarks = component2.m_cityManager.m_cityData.m_landmarks;
					int num = 0;
					bool flag2 = false;
					for (int i = 0; i < landmarks.Length; i++)
					{
						if (landmarks[i] != null)
						{
							if (landmarks[i].m_prefabObject.m_id == this.m_menuItem.m_item.m_object)
							{
								flag2 = true;
							}
							num++;
						}
					}
					// Each landmark may be placed only once, and the total placed must stay below
					// the city's unlock count. For example, with 2 placed and an unlock count of
					// 2, every landmark entry is greyed out.
					flag = (!flag2 && num < component2.m_cityManager.m_cityData.m_landmarkUnlockCount);
				}
			}
			if (!flag)
			{
				// A locked entry must not stay selected, otherwise it could come back active after
				// the lock applies.
				this.m_menuItem.m_selected = false;
			}
		}
		this.m_checkbox.enabled = flag;
		if (this.m_id != null && this.m_id != string.Empty)
		{
			if (this.m_menuItem != null && this.m_icon != null)
			{
				UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo(this.m_fullId);
				if (atlasInfo != null)
				{
					this.m_icon.atlas = atlasInfo;
					this.m_icon.spriteName = this.m_fullId;
					this.m_icon.color = ((!flag) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
					this.m_label.text = ((!this.m_showLabel) ? string.Empty : Locale.Get("GUI_" + this.m_fullId));
					this.m_label.color = ((!flag) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
					if (this.m_showLabel)
					{
						// Shifts the icon left by 15 plus half the scaled label width so that icon
						// and label together stay centred. For example, a label 40 wide at scale 1
						// puts the icon at x = -35.
						this.m_icon.transform.localPosition = new Vector3((float)(-(float)15 - (int)(this.m_label.relativeSize.x * this.m_label.transform.localScale.x * 0.5f)), this.m_icon.transform.localPosition.y, this.m_icon.transform.localPosition.z);
					}
				}
				else
				{
					this.m_icon.spriteName = string.Empty;
					this.m_label.text = this.m_id;
					this.m_label.color = ((!flag) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
				}
			}
			else if (this.m_menuItem != null && this.m_texture != null)
			{
				if (this.m_menuItem.m_material == null)
				{
					if (this.m_menuItem.m_item.m_texture != null)
					{
						// The material is cloned rather than shared so that each menu item can
						// hold its own main texture. The clone is cached on the menu item, so
						// later refreshes reuse it.
						Material material = (Material)UnityEngine.Object.Instantiate(this.m_texture.material);
						material.mainTexture = this.m_menuItem.m_item.m_texture;
						this.m_menuItem.m_material = material;
					}
					else
					{
						// With no texture on the item, an icon is rendered from a live preview of
						// the road or building. This is costly, so it runs only while no material
						// is cached.
						this.GenerateMaterial();
					}
				}
				this.m_texture.material = this.m_menuItem.m_material;
				this.m_texture.color = ((!flag) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
				this.m_label.text = string.Empty;
			}
			else
			{
				if (this.m_icon != null)
				{
					this.m_icon.spriteName = string.Empty;
				}
				this.m_label.text = this.m_id;
				this.m_label.color = ((!flag) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
			}
		}
		// Update compares this value with the live tutorial step to decide when a refresh is
		// needed.
		this.m_lastTutorialState = SessionData.m_tutorialStep;
	}
	
	public void Update()
	{
		if (this.panel != null)
		{
			// The checkbox mirrors the panel's real visibility, so a panel closed from elsewhere
			// also unchecks the button.
			this.m_checkbox.isChecked = this.panel.active;
		}
		else if (this.m_menuItem != null && this.m_subMenu != null && this.m_subMenu.m_buttons == this.m_menuItem)
		{
			this.m_checkbox.isChecked = this.m_subMenu.gameObject.active;
		}
		else if (this.m_checkPanel)
		{
			this.m_checkbox.isChecked = false;
		}
		else if (this.m_lastTutorialState != SessionData.m_tutorialStep)
		{
			this.Refresh();
		}
	}
	
	public void OnActivate(bool ischecked)
	{
		// Locked buttons ignore input. Refresh disables the checkbox to lock them.
		if (!this.m_checkbox.enabled)
		{
			return;
		}
		if (this.panel != null)
		{
			this.panel.SetActiveRecursively(ischecked);
		}
		if (this.m_menuItem != null)
		{
			this.m_menuItem.m_selected = ischecked;
			if (this.m_menuItem.m_subMenus != null && this.m_subMenu != null)
			{
				// Claims the shared submenu for this item before it is shown. The id falls back to
				// m_fullId when no menu name is set.
				if (ischecked && this.m_subMenu.m_buttons != this.m_menuItem)
				{
					this.m_subMenu.m_buttons = this.m_menuItem;
					this.m_subMenu.m_id = ((!(this.m_menu != string.Empty)) ? this.m_fullId : this.m_menu);
					this.m_subMenu.m_parentMenu = this.m_parentMenu;
					this.m_subMenu.m_panel = this.panel;
				}
				// Toggles visibility only when the submenu belongs to this button or to nobody, so
				// unchecking one button does not hide a submenu that another button has taken
				// over.
				if (this.m_subMenu.m_buttons == this.m_menuItem || this.m_subMenu.m_buttons == null)
				{
					this.m_subMenu.gameObject.SetActiveRecursively(ischecked);
				}
			}
		}
		// Closing a top-level entry drops back to the info tool, so no build tool is left active
		// with its menu gone.
		if (!ischecked && this.m_parentMenu == null)
		{
			this.OnInfoTool();
		}
	}
	
	public void OnPress(bool ispressed)
	{
		if (!this.m_checkbox.enabled)
		{
			return;
		}
		if (ispressed)
		{
			if (this.m_menuItem != null)
			{
				// Emulates radio behaviour among sibling option checkboxes. ForceChecked is used
				// so the other boxes change state without pressing them.
				Checkbox[] componentsInChildren = this.transform.parent.GetComponentsInChildren<Checkbox>();
				foreach (Checkbox checkbox in componentsInChildren)
				{
					if (checkbox != this.m_checkbox && checkbox.option && checkbox.isChecked)
					{
						checkbox.ForceChecked(false);
					}
				}
				this.m_menuItem.m_selected = true;
				if (this.m_menuItem.m_item != null && this.m_menuItem.m_item.m_action != string.Empty)
				{
					// The item's action names one of the On... handlers below. SendMessage
					// dispatches it by name with the item as argument.
					base.SendMessage(this.m_menuItem.m_item.m_action, this.m_menuItem.m_item);
					if (this.m_parentMenu != null && this.m_parentMenu.m_parentMenu != null)
					{
						IconBarSubMenu iconBarSubMenu = this.m_parentMenu;
						// Walks up to the submenu directly below the root bar and hides it,
						// closing the whole nested chain after a pick.
						while (iconBarSubMenu.m_parentMenu.m_parentMenu != null)
						{
							iconBarSubMenu = iconBarSubMenu.m_parentMenu;
						}
						iconBarSubMenu.gameObject.SetActiveRecursively(false);
					}
				}
			}
			else if (this.m_action != string.Empty)
			{
				base.SendMessage(this.m_action, null);
			}
		}
	}
	
	public void OnInfoTool()
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController component = gameObject.GetComponent<ToolsController>();
		InfoTool component2 = gameObject.GetComponent<InfoTool>();
		if (component != null && component2 != null)
		{
			component.currentTool = component2;
		}
	}
	
	public void OnBulldozerTool()
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController component = gameObject.GetComponent<ToolsController>();
		BulldozerTool component2 = gameObject.GetComponent<BulldozerTool>();
		if (component != null && component2 != null)
		{
			component.currentTool = component2;
		}
	}
	
	public void OnRoadTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController component = gameObject.GetComponent<ToolsController>();
		RoadTool component2 = gameObject.GetComponent<RoadTool>();
		if (component != null && component2 != null)
		{
			component.currentTool = component2;
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(item.m_object);
			component2.SetTypeInfo(roadTypeInfo, null);
			int num = roadTypeInfo.m_type.m_laneCountA;
			bool flag = roadTypeInfo.m_type.m_shoulder;
			bool flag2 = roadTypeInfo.m_type.m_busLane;
			bool flag3 = roadTypeInfo.m_type.m_parkingLane;
			// Options are comma-separated tokens that override the road type's defaults. A later
			// lanes= token wins, and unknown tokens are ignored.
			string[] array = Utilities.StringSplit(item.m_options, ',');
			foreach (string a in array)
			{
				if (a == "lanes=1")
				{
					num = 1;
				}
				else if (a == "lanes=2")
				{
					num = 2;
				}
				else if (a == "lanes=3")
				{
					num = 3;
				}
				else if (a == "lanes=4")
				{
					num = 4;
				}
				else if (a == "lanes=5")
				{
					num = 5;
				}
				else if (a == "shoulder")
				{
					flag = true;
				}
				else if (a == "buslane")
				{
					flag2 = true;
				}
				else if (a == "parking")
				{
					flag3 = true;
				}
			}
			component2.SetTypeParams(num, flag, flag2, flag3);
		}
	}
	
	public void OnPlacementTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController component = gameObject.GetComponent<ToolsController>();
		PlacementTool component2 = gameObject.GetComponent<PlacementTool>();
		if (component != null && component2 != null)
		{
			component.currentTool = component2;
			component2.SetPlaceableInfo(DataStoreManager.GetPlaceablePrefab(item.m_object));
		}
	}
	
	public void OnZoneTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController component = gameObject.GetComponent<ToolsController>();
		ZoneTool component2 = gameObject.GetComponent<ZoneTool>();
		if (component != null && component2 != null)
		{
			component.currentTool = component2;
			// m_object holds the zone number as text. int.Parse throws if that text is not a
			// number.
			component2.m_zone = int.Parse(item.m_object);
		}
	}
	
	public void OnSelectPage(MenuDataStore.MenuItemInfo item)
	{
		this.m_parentMenu.m_panel.SendMessage("OnSelectPage", item.m_object, SendMessageOptions.DontRequireReceiver);
	}
	
	public void OnDialog(MenuDataStore.MenuItemInfo item)
	{
		if (item.m_gameObject != null)
		{
			DialogWindow component = item.m_gameObject.GetComponent<DialogWindow>();
			if (component != null)
			{
				// The dialog becomes this button's panel. m_checkPanel stops Update from polling
				// the tutorial and makes it mirror the dialog's visibility instead.
				this.panel = component.CreateInstance(base.gameObject, item.m_options).gameObject;
				this.m_checkPanel = true;
			}
		}
	}
	
	public void OnQuitToMenu()
	{
		// Disconnects before the scene changes so the session ends cleanly.
		Singleton<Networking>.instance.Disconnect();
		GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
		// Worker threads are stopped before the level unloads, so that none keep running against
		// the old scene.
		gameObject.SendMessage("OnShutdownThreads");
		Application.LoadLevel("MainMenu");
	}
	
	public void OnQuitGame()
	{
		Singleton<Networking>.instance.Disconnect();
		Application.Quit();
	}
	
	public void OnLoadGame(string filename)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
		// Threads stop first, then the session settings are reset to single-player defaults so
		// nothing carries over from a scenario, multiplayer or tutorial game into the loaded save.
		gameObject.SendMessage("OnShutdownThreads");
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
	
	public void OnSaveGame(string filename)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
		GameState component = gameObject.GetComponent<GameState>();
		// The dialog options use commas as separators and '=' for pairs, so commas in the filename
		// are swapped for '<' to keep it a single parameter.
		component.m_progressDialog = component.m_progressionDialogPrefab.CreateInstance(gameObject, "text=savinggame,displayed=OnStartSave,parameter=" + filename.Replace(',', '<'));
	}
	
	public void OnSaveMultiplayer(string filename)
	{
		GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
		GameState component = gameObject.GetComponent<GameState>();
		// Only the bare file name is kept and placed under Multiplayer/. The save runs as a queued
		// action, so every player's game processes it in order.
		filename = "Multiplayer/" + System.IO.Path.GetFileName(filename);
		component.m_actionManager.AddAction(new SaveGameAction(filename, component.m_localPlayer));
	}
	
	private void OnShowTooltip()
	{
		// Without m_fullId no locale key can be built, so the tooltip is left unchanged.
		if (this.m_fullId == null || this.m_fullId == string.Empty)
		{
			return;
		}
		Tooltip component = base.GetComponent<Tooltip>();
		if (this.m_action == "OnPlacementTool" && this.m_menuItem != null)
		{
			PlaceableObject placeablePrefab = DataStoreManager.GetPlaceablePrefab(this.m_menuItem.m_item.m_object);
			if (placeablePrefab is DepotObject)
			{
				DepotObject depotObject = (DepotObject)placeablePrefab;
				string arg = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				// {0} is the name. Each added line adds a pattern that uses the next format
				// argument in order.
				string text = "{0}";
				text = text + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				text = text + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
				text = text + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
				text = text + "\n" + Locale.Get("GUI_HINT_SERVICECAPACITY_PATTERN");
				component.m_tooltipText = string.Format(text, new object[]
				{
					arg,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
					placeablePrefab.GetElectricityConsumption(),
					depotObject.GetCapacity()
				});
			}
			else if (placeablePrefab is StopObject)
			{
				StopObject stopObject = (StopObject)placeablePrefab;
				string arg2 = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				if (stopObject.m_waypoint)
				{
					string text2 = "{0}";
					text2 = text2 + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
					// Waypoints are free and have no running cost, so only the name and the "free"
					// price text are shown.
					component.m_tooltipText = string.Format(text2, arg2, Locale.Get("GUI_HINT_PRICE_FREE"));
				}
				else
				{
					string text3 = "{0}";
					text3 = text3 + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
					text3 = text3 + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
					text3 = text3 + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
					text3 = text3 + "\n" + Locale.Get("GUI_HINT_SERVICEQUALITY_PATTERN");
					component.m_tooltipText = string.Format(text3, new object[]
					{
						arg2,
						Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
						Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
						placeablePrefab.GetElectricityConsumption(),
						Locale.FormatPercentage(stopObject.GetQuality())
					});
				}
			}
			else if (placeablePrefab is LandmarkObject)
			{
				GameObject gameObject = GameObject.FindGameObjectWithTag("GameState");
				GameState component2 = gameObject.GetComponent<GameState>();
				LandmarkData[] landmarks = component2.m_cityManager.m_cityData.m_landmarks;
				int num = 0;
				bool flag = false;
				for (int i = 0; i < landmarks.Length; i++)
				{
					if (landmarks[i] != null)
					{
						if (landmarks[i].m_prefabObject.m_id == this.m_menuItem.m_item.m_object)
						{
							flag = true;
						}
						num++;
					}
				}
				string arg3 = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				string text4 = "{0}";
				if (flag)
				{
					// Only one hint is added, checked in this order: already placed, limit
					// reached, then price. The argument list covers every pattern, so indices {1}
					// to {3} always resolve.
					text4 = text4 + "\n\n" + Locale.Get("GUI_HINT_LANDMARK_ALREADY_PLACED");
				}
				else if (num >= component2.m_cityManager.m_cityData.m_landmarkUnlockCount)
				{
					if (component2.m_cityManager.m_cityData.m_landmarkUnlockTarget != 0)
					{
						text4 = text4 + "\n\n" + Locale.Get("GUI_HINT_LANDMARK_PASSENGERS_PATTERN");
					}
					else
					{
						text4 = text4 + "\n\n" + Locale.Get("GUI_HINT_CANNOT_PLACE_MORE_LANDMARKS");
					}
				}
				else
				{
					text4 = text4 + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				}
				component.m_tooltipText = string.Format(text4, new object[]
				{
					arg3,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatNumberLarge(component2.m_cityManager.m_cityData.m_landmarkUnlockTarget),
					Locale.FormatNumberLarge(component2.m_cityManager.m_cityData.m_landmarkUnlockProgress)
				});
			}
			else
			{
				string arg4 = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				string text5 = "{0}";
				text5 = text5 + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				text5 = text5 + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
				text5 = text5 + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
				component.m_tooltipText = string.Format(text5, new object[]
				{
					arg4,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
					placeablePrefab.GetElectricityConsumption()
				});
			}
		}
		else if (this.m_action == "OnRoadTool" && this.m_menuItem != null)
		{
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(this.m_menuItem.m_item.m_object);
			int num2 = roadTypeInfo.m_type.m_laneCountA;
			bool flag2 = roadTypeInfo.m_type.m_shoulder;
			bool flag3 = roadTypeInfo.m_type.m_busLane;
			bool flag4 = roadTypeInfo.m_type.m_parkingLane;
			string[] array = Utilities.StringSplit(this.m_menuItem.m_item.m_options, ',');
			foreach (string a in array)
			{
				if (a == "lanes=1")
				{
					num2 = 1;
				}
				else if (a == "lanes=2")
				{
					num2 = 2;
				}
				else if (a == "lanes=3")
				{
					num2 = 3;
				}
				else if (a == "lanes=4")
				{
					num2 = 4;
				}
				else if (a == "lanes=5")
				{
					num2 = 5;
				}
				else if (a == "shoulder")
				{
					flag2 = true;
				}
				else if (a == "buslane")
				{
					flag3 = true;
				}
				else if (a == "parking")
				{
					flag4 = true;
				}
			}
			if (!roadTypeInfo.m_oneWay)
			{
				// Two-way roads carry the lane count in both directions. For example, 2 lanes
				// gives 4 in total.
				num2 *= 2;
			}
			if (flag4)
			{
				// Parking replaces lanes: 1 when there are fewer than 3 lanes, otherwise 2. For
				// example, 4 lanes minus 2 leaves 2.
				num2 -= ((num2 >= 3) ? 2 : 1);
			}
			// Worked example: a price of 10 with 2 lanes costs 20. A two-way bus lane adds 10*2/2
			// = 10, giving 30.
			int num3 = roadTypeInfo.m_price * num2;
			if (flag3)
			{
				// Each bus lane costs half a lane, one per direction.
				num3 += roadTypeInfo.m_price * ((!roadTypeInfo.m_oneWay) ? 2 : 1) / 2;
			}
			if (flag4)
			{
				// Parking also costs half a lane per side, 1 or 2 sides. This test uses the lane
				// count after the parking reduction.
				num3 += roadTypeInfo.m_price * ((num2 < 3) ? 1 : 2) / 2;
			}
			// Strips "_" plus m_id from the end of m_fullId to get the parent key. For example,
			// "roads_small" with id "small" gives "roads".
			string arg5 = Locale.Get("GUI_HINT_" + this.m_fullId.Substring(0, this.m_fullId.Length - this.m_id.Length - 1));
			string text6 = "{0}";
			if (roadTypeInfo.m_type.m_type == RoadType.Type.Road)
			{
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_LANES_PATTERN");
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_SIDEWALKS_PATTERN");
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_BUSLANES_PATTERN");
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_PARKINGSPACES_PATTERN");
			}
			else if (roadTypeInfo.m_type.m_type == RoadType.Type.Trolley)
			{
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_LANES_PATTERN");
			}
			else
			{
				text6 = text6 + "\n" + Locale.Get("GUI_HINT_TRACKS_PATTERN");
			}
			text6 = text6 + "\n\n" + Locale.Get("GUI_HINT_COSTPERMETER_PATTERN");
			string arg6 = Locale.Get("GUI_YES");
			string arg7 = Locale.Get("GUI_NO");
			component.m_tooltipText = string.Format(text6, new object[]
			{
				arg5,
				num2,
				(!flag2) ? arg6 : arg7,
				(!flag3) ? arg7 : arg6,
				(!flag4) ? arg7 : arg6,
				Locale.FormatMoneyShort(num3 * 100)
			});
		}
		else
		{
			component.m_tooltipText = Locale.Get("GUI_HINT_" + this.m_fullId);
		}
	}
	
	private void GenerateMesh(ObjectData o)
	{
		// Each node's failure is only logged, so one broken part does not stop the rest of the
		// tree from building meshes.
		try
		{
			o.GenerateMesh();
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
		}
		for (ObjectData objectData = o.m_children; objectData != null; objectData = objectData.m_nextChild)
		{
			this.GenerateMesh(objectData);
		}
	}
	
	private void GenerateMaterial()
	{
		GameObject gameObject = null;
		// Camera direction times size. Each preview type overrides it to frame its object.
		Vector3 a = new Vector3(0.8f, 2f, -2f);
		if (this.m_action == "OnPlacementTool" && this.m_menuItem != null)
		{
			PlaceableObject placeablePrefab = DataStoreManager.GetPlaceablePrefab(this.m_menuItem.m_item.m_object);
			PlacementData placementData = placeablePrefab.CreatePlacementData();
			if (placementData is BuildingData)
			{
				BuildingData buildingData = (BuildingData)placementData;
				// The seed comes from the prefab height, so the preview's random colours are the
				// same on every run.
				ulong num = FixedMath.CalculateSeed(buildingData.m_prefabObject.m_generatedInfo.m_height);
				buildingData.RandomizeColors(ref num);
			}
			placementData.GenerateChildren();
			placementData.CreateMapObject(false);
			this.GenerateMesh(placementData);
			placementData.SetVisible(true);
			gameObject = placementData.m_mapObject.gameObject;
			a = new Vector3(-2f, 1f, 1f) * 3f;
		}
		else if (this.m_action == "OnRoadTool" && this.m_menuItem != null)
		{
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(this.m_menuItem.m_item.m_object);
			RoadType roadType = new RoadType(roadTypeInfo.m_type);
			int num2 = roadTypeInfo.m_type.m_laneCountA;
			bool flag = roadTypeInfo.m_type.m_shoulder;
			bool flag2 = roadTypeInfo.m_type.m_busLane;
			bool flag3 = roadTypeInfo.m_type.m_parkingLane;
			string[] array = Utilities.StringSplit(this.m_menuItem.m_item.m_options, ',');
			foreach (string a2 in array)
			{
				if (a2 == "lanes=1")
				{
					num2 = 1;
				}
				else if (a2 == "lanes=2")
				{
					num2 = 2;
				}
				else if (a2 == "lanes=3")
				{
					num2 = 3;
				}
				else if (a2 == "lanes=4")
				{
					num2 = 4;
				}
				else if (a2 == "lanes=5")
				{
					num2 = 5;
				}
				else if (a2 == "shoulder")
				{
					flag = true;
				}
				else if (a2 == "buslane")
				{
					flag2 = true;
				}
				else if (a2 == "parking")
				{
					flag3 = true;
				}
			}
			roadType.m_laneCountA = num2;
			if (!roadTypeInfo.m_oneWay)
			{
				roadType.m_laneCountB = num2;
			}
			roadType.m_shoulder = flag;
			roadType.m_busLane = flag2;
			roadType.m_parkingLane = flag3;
			// Platform and sidewalk widths are capped so the road itself fills the small 128x64
			// icon.
			roadType.m_platformWidth = Mathf.Min(roadType.m_platformWidth, 5120);
			roadType.m_sidewalkWidthR = Mathf.Min(roadType.m_sidewalkWidthR, (!flag) ? 3072 : 2048);
			roadType.m_sidewalkWidthL = Mathf.Min(roadType.m_sidewalkWidthL, (!flag) ? 3072 : 2048);
			RoadData roadData = new RoadData();
			roadData.m_typeInfo = roadTypeInfo;
			roadData.m_type = roadType;
			roadData.m_segments = new RoadSegmentData[1];
			roadData.m_segments[0] = new RoadSegmentData();
			// The segment is at least 12288 long and never narrower than the road width. The four
			// control points are spaced evenly along z around the origin.
			int num3 = Mathf.Max(8192 + 4096, roadData.m_type.GetWidth());
			roadData.m_segments[0].m_length = num3;
			roadData.m_segments[0].m_v1 = new FixedVector3D(0, 0, -num3 >> 1);
			roadData.m_segments[0].m_v2 = new FixedVector3D(0, 0, -num3 >> 2);
			roadData.m_segments[0].m_v3 = new FixedVector3D(0, 0, num3 >> 2);
			roadData.m_segments[0].m_v4 = new FixedVector3D(0, 0, num3 >> 1);
			roadData.m_length = num3;
			roadData.UpdateLaneData(true, true);
			for (int j = 0; j < roadData.m_lanes.Length; j++)
			{
				if ((roadData.m_lanes[j].m_typeMask & (RoadLane.Regular | RoadLane.BusLane)) != 0)
				{
					// Lanes are drawn in one direction only, so the preview shows a single arrow
					// direction.
					roadData.m_lanes[j].m_directions = 1;
				}
			}
			roadData.CreateMapObject(false);
			this.GenerateMesh(roadData);
			roadData.SetVisible(true);
			gameObject = roadData.m_mapObject.gameObject;
			if (roadType.m_type == RoadType.Type.Trolley)
			{
				a = new Vector3(0.8f, 2f, -2f) * 2f;
			}
			else
			{
				a = new Vector3(0.8f, 2f, -2f) * 1.2f;
			}
		}
		RenderTexture renderTexture = new RenderTexture(128, 64, 24, RenderTextureFormat.ARGB32);
		GameObject gameObject2 = new GameObject("PreviewCamera", new Type[]
		{
			typeof(Camera)
		});
		GameObject gameObject3 = new GameObject("PreviewLight", new Type[]
		{
			typeof(Light)
		});
		Light light = gameObject3.light;
		light.type = LightType.Directional;
		light.shadows = LightShadows.Soft;
		Camera camera = gameObject2.camera;
		// Disabled, so the camera renders only once through the explicit Render call.
		camera.enabled = false;
		camera.targetTexture = renderTexture;
		camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
		camera.clearFlags = CameraClearFlags.Color;
		camera.fov = 20f;
		camera.ResetAspect();
		camera.cullingMask = 1 << LayerMask.NameToLayer("Preview");
		if (gameObject != null)
		{
			Utilities.SetLayerRecursively(gameObject.transform, LayerMask.NameToLayer("Preview"));
			Light[] componentsInChildren = gameObject.GetComponentsInChildren<Light>();
			foreach (Light light2 in componentsInChildren)
			{
				// Lights inside the object must include the Preview layer, otherwise they would
				// not light the previewed object.
				light2.cullingMask |= 1 << (LayerMask.NameToLayer("Preview") & 31);
			}
			Renderer componentInChildren = gameObject.GetComponentInChildren<Renderer>();
			if (componentInChildren != null)
			{
				AllaNia.DrawBounds(componentInChildren.bounds, Color.red);
				// Depth counts half, because the view is angled. The size scales the camera offset
				// so objects of any size fill the frame.
				float num4 = Mathf.Max(Mathf.Max(componentInChildren.bounds.extents.x, componentInChildren.bounds.extents.y), componentInChildren.bounds.extents.z * 0.5f);
				camera.transform.position = componentInChildren.bounds.center + a * num4;
				camera.transform.LookAt(componentInChildren.bounds.center);
				light.transform.position = camera.transform.position;
				light.transform.rotation = camera.transform.rotation;
				camera.Render();
			}
			// The preview object, camera and light are destroyed right away, so no extra objects
			// stay in the scene.
			UnityEngine.Object.DestroyImmediate(gameObject);
		}
		UnityEngine.Object.DestroyImmediate(gameObject3);
		UnityEngine.Object.DestroyImmediate(gameObject2);
		// ReadPixels copies from the active render texture, so it must be set first and cleared
		// afterwards.
		RenderTexture.active = renderTexture;
		Texture2D texture2D = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, false, false);
		texture2D.ReadPixels(new Rect(0f, 0f, (float)renderTexture.width, (float)renderTexture.height), 0, 0);
		texture2D.Apply();
		RenderTexture.active = null;
		UnityEngine.Object.DestroyImmediate(renderTexture);
		Material material = (Material)UnityEngine.Object.Instantiate(this.m_texture.material);
		material.mainTexture = texture2D;
		this.m_menuItem.m_material = material;
	}
}
