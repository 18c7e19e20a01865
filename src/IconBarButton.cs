/*
 * Drives one icon-bar menu button by binding it to a menu entry, drawing its icon, label or
 * rendered preview, and locking it by tutorial progress, loans or landmark limits. Refresh runs on
 * Awake and again from Update when the tutorial step changes, and sets the checkbox's enabled flag
 * that gates OnActivate and OnPress. A press sends the entry's action name as a message to this
 * object, so one of the On* handlers below receives the entry and switches the player tool or
 * opens a dialog. The shared sub-menu object is rebound to whichever button last checked it, and
 * Update keeps each checkbox in step with its panel or sub-menu.
 */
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
	/// <summary>
	/// Not serialized, so it starts null at runtime and is resolved from m_menu by Refresh.
	/// </summary>
	[NonSerialized]
	public MenuDataStore.Menu m_menuItem;
	
	public void Awake()
	{
		this.Refresh();
	}
	
	/// <summary>
	/// Resolves the menu entry once, decides whether the button is unlocked, then picks one of
	/// three looks: atlas icon, rendered texture, or plain label. Locked buttons are drawn at 25%
	/// alpha and their entry is deselected.
	/// </summary>
	public void Refresh()
	{
		if (this.m_menu != string.Empty && this.m_menuItem == null)
		{
			this.m_menuItem = DataStoreManager.GetMenu(this.m_menu);
		}
		bool unlocked = true;
		// Entries without an item record stay unlocked, so only the icon and label work below
		// applies to them.
		if (this.m_menuItem != null && this.m_menuItem.m_item != null)
		{
			// Unlocked when the item has no tutorial gate (-1), the tutorial is off (-1), or the
			// current step has reached the gate; a gate of 0 never opens while a tutorial runs.
			// Example: gate 3 with step 2 is locked, step 5 unlocked.
			unlocked = (this.m_menuItem.m_item.m_tutorialState == -1 || SessionData.m_tutorialStep == -1 || (SessionData.m_tutorialStep >= this.m_menuItem.m_item.m_tutorialState && this.m_menuItem.m_item.m_tutorialState != 0));
			if (unlocked && this.m_id == "loans")
			{
				GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
				GameState gameState = gameStateObject.GetComponent<GameState>();
				// A loans button is usable only when the game state's loan setting is non-zero.
				unlocked = (gameState.m_loans != 0);
			}
			if (unlocked && this.m_menuItem.m_item.m_subMenu2 == "landmarks")
			{
				if (SessionData.m_multiPlayer)
				{
					// Landmark entries are always locked in multiplayer.
					unlocked = false;
				}
				else
				{
					GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
					GameState gameState = gameStateObject.GetComponent<GameState>();
					LandmarkData[] landmarks = gameState.m_cityManager.m_cityData.m_landmarks;
					int placedCount = 0;
					bool alreadyPlaced = false;
					// Counts every non-null landmark slot and notes whether this entry's prefab is
					// among them.
					for (int i = 0; i < landmarks.Length; i++)
					{
						if (landmarks[i] != null)
						{
							if (landmarks[i].m_prefabObject.m_id == this.m_menuItem.m_item.m_object)
							{
								alreadyPlaced = true;
							}
							placedCount++;
						}
					}
					// Example: unlock count 2 with one other landmark placed gives 1 < 2, so
					// unlocked; placing this same prefab locks it regardless of count.
					unlocked = (!alreadyPlaced && placedCount < gameState.m_cityManager.m_cityData.m_landmarkUnlockCount);
				}
			}
			if (!unlocked)
			{
				this.m_menuItem.m_selected = false;
			}
		}
		// Disabling the checkbox is what makes OnActivate and OnPress ignore input on a locked
		// button.
		this.m_checkbox.enabled = unlocked;
		if (this.m_id != null && this.m_id != string.Empty)
		{
			if (this.m_menuItem != null && this.m_icon != null)
			{
				// The atlas is looked up by the full id, which is also used as the sprite name
				// and, behind "GUI_", as the label's locale key.
				UIAtlas atlasInfo = DataStoreManager.GetAtlasInfo(this.m_fullId);
				if (atlasInfo != null)
				{
					this.m_icon.atlas = atlasInfo;
					this.m_icon.spriteName = this.m_fullId;
					this.m_icon.color = ((!unlocked) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
					this.m_label.text = ((!this.m_showLabel) ? string.Empty : Locale.Get("GUI_" + this.m_fullId));
					this.m_label.color = ((!unlocked) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
					if (this.m_showLabel)
					{
						// Shifts the icon left of the label by 15 plus half the label's scaled
						// width, truncated to int. Example: relative width 4 at scale 20 gives 40,
						// so x becomes -55.
						this.m_icon.transform.localPosition = new Vector3(-15f - (int)(this.m_label.relativeSize.x * this.m_label.transform.localScale.x * 0.5f), this.m_icon.transform.localPosition.y, this.m_icon.transform.localPosition.z);
					}
				}
				else
				{
					// No atlas for this id, so the raw id is shown as text instead.
					this.m_icon.spriteName = string.Empty;
					this.m_label.text = this.m_id;
					this.m_label.color = ((!unlocked) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
				}
			}
			else if (this.m_menuItem != null && this.m_texture != null)
			{
				// The material is cached on the menu entry, so the texture or preview render
				// happens once per entry and is reused by every later Refresh.
				if (this.m_menuItem.m_material == null)
				{
					if (this.m_menuItem.m_item.m_texture != null)
					{
						Material material = (Material)UnityEngine.Object.Instantiate(this.m_texture.material);
						material.mainTexture = this.m_menuItem.m_item.m_texture;
						this.m_menuItem.m_material = material;
					}
					else
					{
						this.GenerateMaterial();
					}
				}
				this.m_texture.material = this.m_menuItem.m_material;
				this.m_texture.color = ((!unlocked) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
				this.m_label.text = string.Empty;
			}
			else
			{
				if (this.m_icon != null)
				{
					this.m_icon.spriteName = string.Empty;
				}
				this.m_label.text = this.m_id;
				this.m_label.color = ((!unlocked) ? new Color(1f, 1f, 1f, 0.25f) : new Color(1f, 1f, 1f, 1f));
			}
		}
		// Recording the step lets Update call Refresh again only after the tutorial advances.
		this.m_lastTutorialState = SessionData.m_tutorialStep;
	}
	
	public void Update()
	{
		// Branches are tried in order and only one runs per frame, so a button tied to a panel or
		// sub-menu never re-runs Refresh from here.
		if (this.panel != null)
		{
			this.m_checkbox.isChecked = this.panel.active;
		}
		else if (this.m_menuItem != null && this.m_subMenu != null && this.m_subMenu.m_buttons == this.m_menuItem)
		{
			this.m_checkbox.isChecked = this.m_subMenu.gameObject.active;
		}
		else if (this.m_checkPanel)
		{
			// Reached when a dialog panel set by OnDialog is gone, so the checkbox is cleared.
			this.m_checkbox.isChecked = false;
		}
		else if (this.m_lastTutorialState != SessionData.m_tutorialStep)
		{
			this.Refresh();
		}
	}
	
	/// <summary>
	/// Handles the checkbox toggle: shows or hides the owned panel, marks the entry selected, and
	/// binds and toggles the shared sub-menu.
	/// </summary>
	public void OnActivate(bool ischecked)
	{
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
				// Checking rebinds the shared sub-menu to this entry, its id falling back to the
				// full id when m_menu is empty, and hands it this button's parent menu and panel.
				if (ischecked && this.m_subMenu.m_buttons != this.m_menuItem)
				{
					this.m_subMenu.m_buttons = this.m_menuItem;
					this.m_subMenu.m_id = ((!(this.m_menu != string.Empty)) ? this.m_fullId : this.m_menu);
					this.m_subMenu.m_parentMenu = this.m_parentMenu;
					this.m_subMenu.m_panel = this.panel;
				}
				// Visibility changes only if the sub-menu shows this entry or nothing, so
				// unchecking a button whose sub-menu another button has taken over leaves it open.
				if (this.m_subMenu.m_buttons == this.m_menuItem || this.m_subMenu.m_buttons == null)
				{
					this.m_subMenu.gameObject.SetActiveRecursively(ischecked);
				}
			}
		}
		// Unchecking a top-level button returns the player to the info tool.
		if (!ischecked && this.m_parentMenu == null)
		{
			this.OnInfoTool();
		}
	}
	
	/// <summary>
	/// Acts on press-down only; release events fall through without effect.
	/// </summary>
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
				// Clears every other checked option checkbox under the same parent, so the row
				// behaves like a radio group.
				Checkbox[] checkboxes = this.transform.parent.GetComponentsInChildren<Checkbox>();
				foreach (Checkbox checkbox in checkboxes)
				{
					if (checkbox != this.m_checkbox && checkbox.option && checkbox.isChecked)
					{
						checkbox.ForceChecked(false);
					}
				}
				this.m_menuItem.m_selected = true;
				if (this.m_menuItem.m_item != null && this.m_menuItem.m_item.m_action != string.Empty)
				{
					// Unity's SendMessage calls the method with this name on this object's
					// components, normally one of the tool handlers below, passing the item
					// record.
					base.SendMessage(this.m_menuItem.m_item.m_action, this.m_menuItem.m_item);
					// Only runs for buttons nested at least two menus deep; a button in a
					// top-level sub-menu closes nothing here.
					if (this.m_parentMenu != null && this.m_parentMenu.m_parentMenu != null)
					{
						IconBarSubMenu topSubMenu = this.m_parentMenu;
						// Climbs until the menu whose parent is the root. Example: chain C→B→A
						// with A rootless stops at B, which is then hidden along with everything
						// below it.
						while (topSubMenu.m_parentMenu.m_parentMenu != null)
						{
							topSubMenu = topSubMenu.m_parentMenu;
						}
						topSubMenu.gameObject.SetActiveRecursively(false);
					}
				}
			}
			else if (this.m_action != string.Empty)
			{
				// Buttons with no menu entry send their own action name with no argument.
				base.SendMessage(this.m_action, null);
			}
		}
	}
	
	/// <summary>
	/// Each tool handler finds the object tagged "PlayerTools" and switches the tool only if both
	/// the controller and that tool component exist on it.
	/// </summary>
	public void OnInfoTool()
	{
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController toolsController = playerTools.GetComponent<ToolsController>();
		InfoTool infoTool = playerTools.GetComponent<InfoTool>();
		if (toolsController != null && infoTool != null)
		{
			toolsController.currentTool = infoTool;
		}
	}
	
	public void OnBulldozerTool()
	{
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController toolsController = playerTools.GetComponent<ToolsController>();
		BulldozerTool bulldozerTool = playerTools.GetComponent<BulldozerTool>();
		if (toolsController != null && bulldozerTool != null)
		{
			toolsController.currentTool = bulldozerTool;
		}
	}
	
	/// <summary>
	/// Selects the road tool for the item's road type, then overrides lane count and features from
	/// the item's comma-separated options.
	/// </summary>
	public void OnRoadTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController toolsController = playerTools.GetComponent<ToolsController>();
		RoadTool roadTool = playerTools.GetComponent<RoadTool>();
		if (toolsController != null && roadTool != null)
		{
			toolsController.currentTool = roadTool;
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(item.m_object);
			roadTool.SetTypeInfo(roadTypeInfo, null);
			int laneCount = roadTypeInfo.m_type.m_laneCountA;
			bool shoulder = roadTypeInfo.m_type.m_shoulder;
			bool busLane = roadTypeInfo.m_type.m_busLane;
			bool parkingLane = roadTypeInfo.m_type.m_parkingLane;
			string[] options = Utilities.StringSplit(item.m_options, ',');
			// Unknown options are ignored; a later "lanes=N" wins over an earlier one, and the
			// flags can only be switched on, never off.
			foreach (string option in options)
			{
				if (option == "lanes=1")
				{
					laneCount = 1;
				}
				else if (option == "lanes=2")
				{
					laneCount = 2;
				}
				else if (option == "lanes=3")
				{
					laneCount = 3;
				}
				else if (option == "lanes=4")
				{
					laneCount = 4;
				}
				else if (option == "lanes=5")
				{
					laneCount = 5;
				}
				else if (option == "shoulder")
				{
					shoulder = true;
				}
				else if (option == "buslane")
				{
					busLane = true;
				}
				else if (option == "parking")
				{
					parkingLane = true;
				}
			}
			roadTool.SetTypeParams(laneCount, shoulder, busLane, parkingLane);
		}
	}
	
	public void OnPlacementTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController toolsController = playerTools.GetComponent<ToolsController>();
		PlacementTool placementTool = playerTools.GetComponent<PlacementTool>();
		if (toolsController != null && placementTool != null)
		{
			toolsController.currentTool = placementTool;
			placementTool.SetPlaceableInfo(DataStoreManager.GetPlaceablePrefab(item.m_object));
		}
	}
	
	public void OnZoneTool(MenuDataStore.MenuItemInfo item)
	{
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		ToolsController toolsController = playerTools.GetComponent<ToolsController>();
		ZoneTool zoneTool = playerTools.GetComponent<ZoneTool>();
		if (toolsController != null && zoneTool != null)
		{
			toolsController.currentTool = zoneTool;
			// The item's object string must be an integer; int.Parse throws otherwise.
			zoneTool.m_zone = int.Parse(item.m_object);
		}
	}
	
	public void OnSelectPage(MenuDataStore.MenuItemInfo item)
	{
		// DontRequireReceiver means a panel without an OnSelectPage handler is silently skipped,
		// though m_parentMenu must be set.
		this.m_parentMenu.m_panel.SendMessage("OnSelectPage", item.m_object, SendMessageOptions.DontRequireReceiver);
	}
	
	public void OnDialog(MenuDataStore.MenuItemInfo item)
	{
		if (item.m_gameObject != null)
		{
			DialogWindow dialog = item.m_gameObject.GetComponent<DialogWindow>();
			if (dialog != null)
			{
				// The created dialog becomes this button's panel, so Update then mirrors its
				// active state; m_checkPanel makes the checkbox clear once the panel is gone.
				this.panel = dialog.CreateInstance(base.gameObject, item.m_options).gameObject;
				this.m_checkPanel = true;
			}
		}
	}
	
	public void OnQuitToMenu()
	{
		// Disconnects and stops the game-state threads before the scene is replaced.
		Singleton<Networking>.instance.Disconnect();
		GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
		gameStateObject.SendMessage("OnShutdownThreads");
		Application.LoadLevel("MainMenu");
	}
	
	public void OnQuitGame()
	{
		Singleton<Networking>.instance.Disconnect();
		Application.Quit();
	}
	
	public void OnLoadGame(string filename)
	{
		GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
		gameStateObject.SendMessage("OnShutdownThreads");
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
		GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
		GameState gameState = gameStateObject.GetComponent<GameState>();
		// The dialog's options string is a comma-separated key=value list, so commas in the
		// filename are replaced with '<' to keep it one field.
		gameState.m_progressDialog = gameState.m_progressionDialogPrefab.CreateInstance(gameStateObject, "text=savinggame,displayed=OnStartSave,parameter=" + filename.Replace(',', '<'));
	}
	
	public void OnSaveMultiplayer(string filename)
	{
		GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
		GameState gameState = gameStateObject.GetComponent<GameState>();
		// Only the file name survives, placed under "Multiplayer/", and the save is queued as an
		// action for the local player rather than written here.
		filename = "Multiplayer/" + System.IO.Path.GetFileName(filename);
		gameState.m_actionManager.AddAction(new SaveGameAction(filename, gameState.m_localPlayer));
	}
	
	/// <summary>
	/// Builds tooltip text from localized patterns whose {n} slots are filled by string.Format in
	/// argument order; buttons without a full id keep their current text.
	/// </summary>
	private void OnShowTooltip()
	{
		if (this.m_fullId == null || this.m_fullId == string.Empty)
		{
			return;
		}
		Tooltip tooltip = base.GetComponent<Tooltip>();
		if (this.m_action == "OnPlacementTool" && this.m_menuItem != null)
		{
			PlaceableObject placeablePrefab = DataStoreManager.GetPlaceablePrefab(this.m_menuItem.m_item.m_object);
			if (placeablePrefab is DepotObject)
			{
				DepotObject depotObject = (DepotObject)placeablePrefab;
				string objectName = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				string pattern = "{0}";
				pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_SERVICECAPACITY_PATTERN");
				// Slots: {0} name, {1} price, {2} maintenance, {3} electricity, {4} depot
				// capacity.
				tooltip.m_tooltipText = string.Format(pattern, new object[]
				{
					objectName,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
					placeablePrefab.GetElectricityConsumption(),
					depotObject.GetCapacity()
				});
			}
			else if (placeablePrefab is StopObject)
			{
				StopObject stopObject = (StopObject)placeablePrefab;
				string objectName = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				if (stopObject.m_waypoint)
				{
					string pattern = "{0}";
					pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
					// Waypoint stops show only the name and a localized "free" price.
					tooltip.m_tooltipText = string.Format(pattern, objectName, Locale.Get("GUI_HINT_PRICE_FREE"));
				}
				else
				{
					string pattern = "{0}";
					pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
					pattern = pattern + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
					pattern = pattern + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
					pattern = pattern + "\n" + Locale.Get("GUI_HINT_SERVICEQUALITY_PATTERN");
					tooltip.m_tooltipText = string.Format(pattern, new object[]
					{
						objectName,
						Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
						Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
						placeablePrefab.GetElectricityConsumption(),
						Locale.FormatPercentage(stopObject.GetQuality())
					});
				}
			}
			else if (placeablePrefab is LandmarkObject)
			{
				GameObject gameStateObject = GameObject.FindGameObjectWithTag("GameState");
				GameState gameState = gameStateObject.GetComponent<GameState>();
				LandmarkData[] landmarks = gameState.m_cityManager.m_cityData.m_landmarks;
				int placedCount = 0;
				bool alreadyPlaced = false;
				// Same landmark count as in Refresh, so the hint matches the button's locked
				// state.
				for (int i = 0; i < landmarks.Length; i++)
				{
					if (landmarks[i] != null)
					{
						if (landmarks[i].m_prefabObject.m_id == this.m_menuItem.m_item.m_object)
						{
							alreadyPlaced = true;
						}
						placedCount++;
					}
				}
				string objectName = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				string pattern = "{0}";
				if (alreadyPlaced)
				{
					pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_LANDMARK_ALREADY_PLACED");
				}
				else if (placedCount >= gameState.m_cityManager.m_cityData.m_landmarkUnlockCount)
				{
					// A non-zero unlock target means more landmarks can still be earned, so the
					// passengers pattern is shown; otherwise the limit is final.
					if (gameState.m_cityManager.m_cityData.m_landmarkUnlockTarget != 0)
					{
						pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_LANDMARK_PASSENGERS_PATTERN");
					}
					else
					{
						pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_CANNOT_PLACE_MORE_LANDMARKS");
					}
				}
				else
				{
					pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				}
				// All four values are always passed; string.Format ignores the ones the chosen
				// pattern does not use.
				tooltip.m_tooltipText = string.Format(pattern, new object[]
				{
					objectName,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatNumberLarge(gameState.m_cityManager.m_cityData.m_landmarkUnlockTarget),
					Locale.FormatNumberLarge(gameState.m_cityManager.m_cityData.m_landmarkUnlockProgress)
				});
			}
			else
			{
				string objectName = Locale.Get("OBJECT_NAME_" + placeablePrefab.m_id);
				string pattern = "{0}";
				pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_PRICE_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_MAINTENANCE_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_ELECTRICITY_PATTERN");
				tooltip.m_tooltipText = string.Format(pattern, new object[]
				{
					objectName,
					Locale.FormatMoneyShort(placeablePrefab.GetPrice()),
					Locale.FormatTimeHourMin(placeablePrefab.GetMaintenanceRequirement()),
					placeablePrefab.GetElectricityConsumption()
				});
			}
		}
		else if (this.m_action == "OnRoadTool" && this.m_menuItem != null)
		{
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(this.m_menuItem.m_item.m_object);
			int laneCount = roadTypeInfo.m_type.m_laneCountA;
			bool shoulder = roadTypeInfo.m_type.m_shoulder;
			bool busLane = roadTypeInfo.m_type.m_busLane;
			bool parkingLane = roadTypeInfo.m_type.m_parkingLane;
			// Parses the options exactly as OnRoadTool does, so the tooltip describes the road
			// that tool will build.
			string[] options = Utilities.StringSplit(this.m_menuItem.m_item.m_options, ',');
			foreach (string option in options)
			{
				if (option == "lanes=1")
				{
					laneCount = 1;
				}
				else if (option == "lanes=2")
				{
					laneCount = 2;
				}
				else if (option == "lanes=3")
				{
					laneCount = 3;
				}
				else if (option == "lanes=4")
				{
					laneCount = 4;
				}
				else if (option == "lanes=5")
				{
					laneCount = 5;
				}
				else if (option == "shoulder")
				{
					shoulder = true;
				}
				else if (option == "buslane")
				{
					busLane = true;
				}
				else if (option == "parking")
				{
					parkingLane = true;
				}
			}
			// Two-way roads count lanes in both directions.
			if (!roadTypeInfo.m_oneWay)
			{
				laneCount *= 2;
			}
			if (parkingLane)
			{
				// Parking takes one lane, or two when three or more lanes remain.
				laneCount -= ((laneCount >= 3) ? 2 : 1);
			}
			// Example: two-way base of 2 lanes with bus lane and parking, price 10: 4 lanes less 2
			// for parking is 2, giving 20, plus 10 for bus lanes, plus 10*1/2 = 5 for parking, so
			// 35, shown as 3500 after the scale by 100.
			int price = roadTypeInfo.m_price * laneCount;
			if (busLane)
			{
				price += roadTypeInfo.m_price * ((!roadTypeInfo.m_oneWay) ? 2 : 1) / 2;
			}
			if (parkingLane)
			{
				// This test uses the lane count already reduced by parking.
				price += roadTypeInfo.m_price * ((laneCount < 3) ? 1 : 2) / 2;
			}
			// Drops the id and one separator from the end of the full id. Example: full id
			// "group_item" with id "item" gives key "GUI_HINT_group".
			string groupHint = Locale.Get("GUI_HINT_" + this.m_fullId.Substring(0, this.m_fullId.Length - this.m_id.Length - 1));
			string pattern = "{0}";
			if (roadTypeInfo.m_type.m_type == RoadType.Type.Road)
			{
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_LANES_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_SIDEWALKS_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_BUSLANES_PATTERN");
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_PARKINGSPACES_PATTERN");
			}
			else if (roadTypeInfo.m_type.m_type == RoadType.Type.Trolley)
			{
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_LANES_PATTERN");
			}
			else
			{
				pattern = pattern + "\n" + Locale.Get("GUI_HINT_TRACKS_PATTERN");
			}
			pattern = pattern + "\n\n" + Locale.Get("GUI_HINT_COSTPERMETER_PATTERN");
			string yes = Locale.Get("GUI_YES");
			string no = Locale.Get("GUI_NO");
			tooltip.m_tooltipText = string.Format(pattern, new object[]
			{
				groupHint,
				laneCount,
				(!shoulder) ? yes : no,
				(!busLane) ? no : yes,
				(!parkingLane) ? no : yes,
				Locale.FormatMoneyShort(price * 100)
			});
		}
		else
		{
			tooltip.m_tooltipText = Locale.Get("GUI_HINT_" + this.m_fullId);
		}
	}
	
	/// <summary>
	/// Builds meshes for a node and its whole child chain; a failure is logged and does not stop
	/// siblings or children.
	/// </summary>
	private void GenerateMesh(ObjectData o)
	{
		try
		{
			o.GenerateMesh();
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
		}
		for (ObjectData child = o.m_children; child != null; child = child.m_nextChild)
		{
			this.GenerateMesh(child);
		}
	}
	
	/// <summary>
	/// Renders the entry's object into a 128x64 transparent texture and stores it as a material on
	/// the menu entry for later Refresh calls to reuse.
	/// </summary>
	private void GenerateMaterial()
	{
		GameObject previewObject = null;
		Vector3 cameraOffset = new Vector3(0.8f, 2f, -2f);
		if (this.m_action == "OnPlacementTool" && this.m_menuItem != null)
		{
			PlaceableObject placeablePrefab = DataStoreManager.GetPlaceablePrefab(this.m_menuItem.m_item.m_object);
			PlacementData placementData = placeablePrefab.CreatePlacementData();
			if (placementData is BuildingData)
			{
				BuildingData buildingData = (BuildingData)placementData;
				// Seeding from the building's height makes its random colors the same on every
				// preview.
				ulong seed = FixedMath.CalculateSeed(buildingData.m_prefabObject.m_generatedInfo.m_height);
				buildingData.RandomizeColors(ref seed);
			}
			placementData.GenerateChildren();
			placementData.CreateMapObject(false);
			this.GenerateMesh(placementData);
			placementData.SetVisible(true);
			previewObject = placementData.m_mapObject.gameObject;
			cameraOffset = new Vector3(-2f, 1f, 1f) * 3f;
		}
		else if (this.m_action == "OnRoadTool" && this.m_menuItem != null)
		{
			// Builds a short standalone road with the same option rules as OnRoadTool, so the icon
			// matches the road that will be placed.
			RoadTypeDataStore.RoadTypeInfo roadTypeInfo = DataStoreManager.GetRoadTypeInfo(this.m_menuItem.m_item.m_object);
			RoadType roadType = new RoadType(roadTypeInfo.m_type);
			int laneCount = roadTypeInfo.m_type.m_laneCountA;
			bool shoulder = roadTypeInfo.m_type.m_shoulder;
			bool busLane = roadTypeInfo.m_type.m_busLane;
			bool parkingLane = roadTypeInfo.m_type.m_parkingLane;
			string[] options = Utilities.StringSplit(this.m_menuItem.m_item.m_options, ',');
			foreach (string option in options)
			{
				if (option == "lanes=1")
				{
					laneCount = 1;
				}
				else if (option == "lanes=2")
				{
					laneCount = 2;
				}
				else if (option == "lanes=3")
				{
					laneCount = 3;
				}
				else if (option == "lanes=4")
				{
					laneCount = 4;
				}
				else if (option == "lanes=5")
				{
					laneCount = 5;
				}
				else if (option == "shoulder")
				{
					shoulder = true;
				}
				else if (option == "buslane")
				{
					busLane = true;
				}
				else if (option == "parking")
				{
					parkingLane = true;
				}
			}
			roadType.m_laneCountA = laneCount;
			if (!roadTypeInfo.m_oneWay)
			{
				roadType.m_laneCountB = laneCount;
			}
			roadType.m_shoulder = shoulder;
			roadType.m_busLane = busLane;
			roadType.m_parkingLane = parkingLane;
			// Platform and sidewalk widths are capped so a wide type does not swamp the small
			// preview.
			roadType.m_platformWidth = Mathf.Min(roadType.m_platformWidth, 5120);
			roadType.m_sidewalkWidthR = Mathf.Min(roadType.m_sidewalkWidthR, (!shoulder) ? 3072 : 2048);
			roadType.m_sidewalkWidthL = Mathf.Min(roadType.m_sidewalkWidthL, (!shoulder) ? 3072 : 2048);
			RoadData roadData = new RoadData();
			roadData.m_typeInfo = roadTypeInfo;
			roadData.m_type = roadType;
			roadData.m_segments = new RoadSegmentData[1];
			roadData.m_segments[0] = new RoadSegmentData();
			// At least 12288 units long, or the road width if larger. Control points sit at -L/2,
			// -L/4, L/4, L/2 on z; for L = 12288 that is -6144, -3072, 3072, 6144.
			int segmentLength = Mathf.Max(8192 + 4096, roadData.m_type.GetWidth());
			roadData.m_segments[0].m_length = segmentLength;
			roadData.m_segments[0].m_v1 = new FixedVector3D(0, 0, -segmentLength >> 1);
			roadData.m_segments[0].m_v2 = new FixedVector3D(0, 0, -segmentLength >> 2);
			roadData.m_segments[0].m_v3 = new FixedVector3D(0, 0, segmentLength >> 2);
			roadData.m_segments[0].m_v4 = new FixedVector3D(0, 0, segmentLength >> 1);
			roadData.m_length = segmentLength;
			roadData.UpdateLaneData(true, true);
			for (int j = 0; j < roadData.m_lanes.Length; j++)
			{
				if ((roadData.m_lanes[j].m_typeMask & (RoadLane.Regular | RoadLane.BusLane)) != 0)
				{
					roadData.m_lanes[j].m_directions = 1;
				}
			}
			roadData.CreateMapObject(false);
			this.GenerateMesh(roadData);
			roadData.SetVisible(true);
			previewObject = roadData.m_mapObject.gameObject;
			if (roadType.m_type == RoadType.Type.Trolley)
			{
				cameraOffset = new Vector3(0.8f, 2f, -2f) * 2f;
			}
			else
			{
				cameraOffset = new Vector3(0.8f, 2f, -2f) * 1.2f;
			}
		}
		RenderTexture renderTexture = new RenderTexture(128, 64, 24, RenderTextureFormat.ARGB32);
		GameObject cameraObject = new GameObject("PreviewCamera", new Type[]
		{
			typeof(Camera)
		});
		GameObject lightObject = new GameObject("PreviewLight", new Type[]
		{
			typeof(Light)
		});
		Light previewLight = lightObject.light;
		previewLight.type = LightType.Directional;
		previewLight.shadows = LightShadows.Soft;
		Camera previewCamera = cameraObject.camera;
		// Disabled so it draws only through the single Render call below, into the render texture.
		previewCamera.enabled = false;
		previewCamera.targetTexture = renderTexture;
		previewCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
		previewCamera.clearFlags = CameraClearFlags.Color;
		previewCamera.fov = 20f;
		previewCamera.ResetAspect();
		// Only objects on the "Preview" layer are drawn, which is why the preview object is moved
		// onto that layer.
		previewCamera.cullingMask = 1 << LayerMask.NameToLayer("Preview");
		if (previewObject != null)
		{
			Utilities.SetLayerRecursively(previewObject.transform, LayerMask.NameToLayer("Preview"));
			Light[] lights = previewObject.GetComponentsInChildren<Light>();
			foreach (Light childLight in lights)
			{
				// Lets the object's own lights affect the preview layer; masking with 31 keeps the
				// shift within an int's bits.
				childLight.cullingMask |= 1 << (LayerMask.NameToLayer("Preview") & 31);
			}
			Renderer previewRenderer = previewObject.GetComponentInChildren<Renderer>();
			if (previewRenderer != null)
			{
				AllaNia.DrawBounds(previewRenderer.bounds, Color.red);
				// Scale uses the larger of the x and y half-sizes and half the z half-size; the
				// camera sits at the bounds' center plus the offset times that scale, looking back
				// at the center.
				float size = Mathf.Max(Mathf.Max(previewRenderer.bounds.extents.x, previewRenderer.bounds.extents.y), previewRenderer.bounds.extents.z * 0.5f);
				previewCamera.transform.position = previewRenderer.bounds.center + cameraOffset * size;
				previewCamera.transform.LookAt(previewRenderer.bounds.center);
				previewLight.transform.position = previewCamera.transform.position;
				previewLight.transform.rotation = previewCamera.transform.rotation;
				previewCamera.Render();
			}
			UnityEngine.Object.DestroyImmediate(previewObject);
		}
		UnityEngine.Object.DestroyImmediate(lightObject);
		UnityEngine.Object.DestroyImmediate(cameraObject);
		// ReadPixels copies from whichever render texture is active, so it is set just for the
		// copy and cleared after.
		RenderTexture.active = renderTexture;
		Texture2D iconTexture = new Texture2D(renderTexture.width, renderTexture.height, TextureFormat.ARGB32, false, false);
		iconTexture.ReadPixels(new Rect(0f, 0f, renderTexture.width, renderTexture.height), 0, 0);
		// Apply uploads the copied pixels so the texture can be drawn.
		iconTexture.Apply();
		RenderTexture.active = null;
		UnityEngine.Object.DestroyImmediate(renderTexture);
		// Copies the UI texture's material so the shared material is left untouched; each entry
		// gets its own.
		Material material = (Material)UnityEngine.Object.Instantiate(this.m_texture.material);
		material.mainTexture = iconTexture;
		this.m_menuItem.m_material = material;
	}
}
