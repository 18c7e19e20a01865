// The scene table, continued: what the prefabs of the settings, profile, ruleset, sandbox, sharing
// and train customizing dialogs hold beyond their fields: which handler each of their controls
// calls, the rows their grids are made of, the dialogs they open; and the lists that dropdowns open.
using System.Reflection;
using StandIn;
using UnityEngine;

public static partial class Scenes
{
	static partial void RegisterSettings()
	{
		s_prefabs[typeof(SettingsDialog)] = delegate(Component c)
		{
			SettingsDialog dialog = (SettingsDialog)c;
			dialog.m_controlsArea.m_prefab = Placeholders.Prefab("row", new System.Type[] { typeof(SettingsControlsRow) });
			// A control's row: its keys' checks wait for the next key pressed.
			SettingsControlsRow row = dialog.m_controlsArea.m_prefab.GetComponent<SettingsControlsRow>();
			row.m_primaryCheck.functionName = "OnPrimaryButton";
			row.m_primaryCheck.startsChecked = false;
			row.m_secondaryCheck.functionName = "OnSecondaryButton";
			row.m_secondaryCheck.startsChecked = false;
			dialog.m_controlsInfoLabel.text = "Press a key";
			// A tab and a page for each group of the dialog's controls, as its handlers are grouped.
			string[] tabs = { "Graphics", "Audio", "Controls", "Misc" };
			string[][] pages =
			{
				new string[] { "resolutionDropdown", "fullScreenCheck", "qualityDropdown", "shadowsDropdown", "reflectionDropdown", "texturingDropdown", "lodDropdown", "hdrCheck", "bloomCheck", "fogCheck", "aoCheck", "aaCheck" },
				new string[] { "masterVolumeSlider", "musicVolumeSlider", "ambienceVolumeSlider", "ingameMusicCheck", "menuMusicCheck", "speakerModeDropdown" },
				new string[] { "controlsArea", "mouseZoomCheck", "mouseRotateCheck", "edgeScrollingCheck", "mouseSensitivitySlider", "controlsInfoLabel" },
				new string[] { "tutorialCheck", "brightModeCheck", "hostPortDropdown", "natModeDropdown", "languageDropdown", "languageDownSprite" },
			};
			dialog.m_tabs = Checkboxes(Group(dialog, "tabs", new string[] { "OnGraphicsPage", "OnAudioPage", "OnControlsPage", "OnMiscPage" }, false));
			dialog.m_pages = new GameObject[tabs.Length];
			for (int i = 0; i < tabs.Length; i++)
			{
				dialog.m_tabs[i].gameObject.AddComponent<UILabel>().text = tabs[i];
				dialog.m_pages[i] = Child(dialog.transform, "page" + i);
				dialog.m_pages[i].AddComponent<UIPanel>();
				foreach (string name in pages[i])
					((Component)typeof(SettingsDialog).GetField("m_" + name).GetValue(dialog)).transform.parent = dialog.m_pages[i].transform;
			}
			Wire(dialog, "aoCheck", "OnSSAOCheck");
			Wire(dialog, "edgeScrollingCheck", "OnEdgeScrollCheck");
			// The language's down button is the one the dialog turns off outside the main menu;
			// the host port is typed into the dropdown's input and submitted to its handler.
			dialog.m_languageDownButton = dialog.m_languageDropdown.transform.Find("down").GetComponent<Button>();
			UIInput port = Child(dialog.m_hostPortDropdown.transform, "input").AddComponent<UIInput>();
			port.eventReceiver = dialog.gameObject;
			port.functionName = "OnHostPortChange";
			dialog.m_hostPortDropdown.m_input = port;
		};
		// The first run's language dialog: its title and its OK button's caption, in English.
		s_prefabs[typeof(LanguageDialog)] = delegate(Component c)
		{
			LanguageDialog dialog = (LanguageDialog)c;
			dialog.m_titleLabel.text = "Language:";
			Label(dialog.m_okButton, "OK");
			// A language's row is one of a group of checks that picks its language.
			GameObject language = dialog.m_languagesArea.m_prefab;
			language.AddComponent<BoxCollider>();
			Checkbox check = language.AddComponent<Checkbox>();
			check.option = true;
			check.functionName = "OnSelectLanguage";
			language.AddComponent<UILabel>();
		};
		s_prefabs[typeof(ProfileDialog)] = delegate(Component c)
		{
			ProfileDialog dialog = (ProfileDialog)c;
			dialog.m_tabs = Group(dialog, "tabs", new string[] { "OnPlayerPage", "OnCompanyPage", "OnStatisticsPage" }, false);
			dialog.m_pages = new GameObject[3];
			for (int i = 0; i < 3; i++)
			{
				dialog.m_pages[i] = Child(dialog.transform, "page" + i);
				dialog.m_pages[i].AddComponent<UIPanel>();
			}
			dialog.m_companyColor1Buttons = Checkboxes(Group(dialog, "companyColor1", new string[16], true));
			dialog.m_companyColor2Buttons = Checkboxes(Group(dialog, "companyColor2", new string[16], true));
			foreach (Checkbox check in dialog.m_companyColor1Buttons)
				check.functionName = "OnSelectColor1";
			foreach (Checkbox check in dialog.m_companyColor2Buttons)
				check.functionName = "OnSelectColor2";
			GameObject row = Placeholders.Prefab("statistic", new System.Type[0]);
			Child(row.transform, "Name Label").AddComponent<UILabel>();
			Child(row.transform, "Value Label").AddComponent<UILabel>();
			dialog.m_statisticsGrid.m_prefab = row;
			// The portrait's parts step back and forth on the player's page, the logo on the
			// company's; the colour selectors pick from their palettes (a blank texture's colours).
			for (int i = 0; i < 9; i++)
			{
				AddButton(dialog, dialog.m_pages[0].transform, "previousStyle" + i, "OnPreviousStyle").m_parameter = i.ToString();
				AddButton(dialog, dialog.m_pages[0].transform, "nextStyle" + i, "OnNextStyle").m_parameter = i.ToString();
			}
			AddButton(dialog, dialog.m_pages[1].transform, "previousLogo", "OnPreviousLogo");
			AddButton(dialog, dialog.m_pages[1].transform, "nextLogo", "OnNextLogo");
			foreach (ColorSelector selector in new ColorSelector[] { dialog.m_skinColorSelector, dialog.m_hairColorSelector, dialog.m_shirtColorSelector, dialog.m_hatColorSelector })
			{
				selector.m_target = dialog.gameObject;
				selector.m_event = "OnSelectPlayerColor";
				selector.m_palette.UpdateColors();
			}
		};
		s_prefabs[typeof(RulesetDialog)] = delegate(Component c)
		{
			RulesetDialog dialog = (RulesetDialog)c;
			GameObject tab = Placeholders.Prefab("tab", new System.Type[] { typeof(BoxCollider), typeof(UILabel), typeof(Checkbox) });
			tab.GetComponent<Checkbox>().option = true;
			tab.GetComponent<Checkbox>().functionName = "OnPage";
			dialog.m_tabsGrid.m_prefab = tab;
			// a row's dialog is the one that fills the row in (RulesetDialog.RefreshPage)
			System.Func<FieldInfo, bool> isReference = Placeholders.IsReferenceField;
			Placeholders.IsReferenceField = delegate(FieldInfo f) { return (f.DeclaringType == typeof(RulesetRow) && f.Name == "m_rulesetDialog") || isReference(f); };
			try
			{
				dialog.m_itemsGrid.m_prefab = Placeholders.Prefab("rule", new System.Type[] { typeof(RulesetRow) });
			}
			finally
			{
				Placeholders.IsReferenceField = isReference;
			}
			// A rule is a percentage that the file keeps in 16 bits; rulesets combine within 1..1000.
			RulesetRow rule = dialog.m_itemsGrid.m_prefab.GetComponent<RulesetRow>();
			Tip(rule, "m_tooltip", rule, null);
			IntegerEdit value = rule.m_valueEdit;
			value.m_min = 1;
			value.m_max = 1000;
			AddButton(dialog, "New", "OnNewClick");
			AddButton(dialog, "Load", "OnLoadClick");
			AddButton(dialog, "Save", "OnSaveClick");
		};
		s_prefabs[typeof(ShareDialog)] = delegate(Component c)
		{
			ShareDialog dialog = (ShareDialog)c;
			dialog.m_errorDialog = Prefab<ErrorDialog>("errorDialog");
			dialog.m_confirmDialog = Prefab<ConfirmDialog>("confirmDialog");
		};
		s_prefabs[typeof(CustomizeDialog)] = delegate(Component c)
		{
			GameObject car = Placeholders.Prefab("car", new System.Type[] { typeof(CustomizeItem) });
			CustomizeItem item = car.GetComponent<CustomizeItem>();
			item.m_deleteButton.m_event = "OnDeleteCar";
			item.m_rightButton.m_event = "OnMoveRight";
			((CustomizeDialog)c).m_carsGrid.m_prefab = car;
			Label(item.m_deleteButton, "Delete");
			Label(item.m_rightButton, ">");
			CustomizeDialog dialog = (CustomizeDialog)c;
			Label(dialog.m_addPowerCarButton, "Power car");
			Label(dialog.m_addTrailerCarButton, "Trailer car");
			Label(dialog.m_okButton, "OK");
			dialog.m_errorLabel.text = "Too few power cars";
		};
		// The timetable dialog holds the customise dialog (a prefab of its own, made whole) and
		// the button that opens it.
		Also(typeof(TimetableDialog), delegate(Component c)
		{
			TimetableDialog dialog = (TimetableDialog)c;
			dialog.m_customizeDialog = Prefab<CustomizeDialog>("customizeDialog");
			Label(dialog.m_customSizeButton, "Customize");
		});
		s_prefabs[typeof(SandboxDialog)] = delegate(Component c)
		{
			// The goal slider holds the default target; the host game dialog offers the nine modes.
			SandboxDialog dialog = (SandboxDialog)c;
			dialog.m_goalSlider.m_min = 100000;
			dialog.m_goalSlider.m_max = 1000000;
			if (dialog.name != "HostgameDialog")
				return;
			dialog.m_modeButtons = Checkboxes(Group(dialog, "modes", new string[9], false));
			foreach (Checkbox mode in dialog.m_modeButtons)
			{
				mode.functionName = "OnSelectMode";
				mode.gameObject.AddComponent<UILabel>();
			}
		};
		// A dropdown opens its list with its down button (the selection panel's depot button opens
		// its own); a name field's dropdown fills in the field.
		s_referenceFields.AddRange(new string[] { "DropdownBox.m_listPrefab", "DropdownBox.m_target", "DropdownBox.m_input", "DropdownMultiBox.m_listPrefab", "ColorSelector.m_target" });
		s_dropdownLists = new DialogWindow[2];
		s_prefabs[typeof(DropdownBox)] = delegate(Component c)
		{
			DropdownBox dropdown = (DropdownBox)c;
			dropdown.m_listPrefab = DropdownList(false);
			dropdown.m_input = dropdown.GetComponent("UIInput") as UIInput;
			if (dropdown.GetComponent("Checkbox") == null)
				AddButton(dropdown, "down", "OnDownPress");
		};
		s_prefabs[typeof(DropdownMultiBox)] = delegate(Component c)
		{
			((DropdownMultiBox)c).m_listPrefab = DropdownList(true);
			AddButton(c, "down", "OnDownPress");
		};
	}

	/// <summary>The lists that dropdowns open: of single and of multiple choice.</summary>
	private static DialogWindow[] s_dropdownLists;

	/// <summary>The list a dropdown opens: a window with a background, a scroll bar over a clipped
	/// area, and in it a grid of items, buttons (or, for multiple choice, checkboxes) with a sprite
	/// and a label that report to the dropdown.</summary>
	private static DialogWindow DropdownList(bool multiple)
	{
		int kind = multiple ? 1 : 0;
		if (s_dropdownLists[kind] != null)
			return s_dropdownLists[kind];
		GameObject list = Placeholders.Prefab("dropdownList", new System.Type[] { typeof(BoxCollider) });
		GameObject area = Child(list.transform, "items");
		area.AddComponent<UIPanel>();
		area.AddComponent<BoxCollider>();
		ControlGrid grid = area.AddComponent<ControlGrid>();
		grid.m_number = 0;
		Child(list.transform, "scrollBar").AddComponent<ScrollBar>().m_scrollArea = area;
		DropdownWindow window = list.AddComponent<DropdownWindow>();
		window.m_background = Child(list.transform, "background").AddComponent<UISprite>();
		grid.m_prefab = Placeholders.Prefab("item", new System.Type[] { typeof(BoxCollider) });
		UISprite sprite = Child(grid.m_prefab.transform, "sprite").AddComponent<UISprite>();
		if (multiple)
		{
			Child(grid.m_prefab.transform, "background").AddComponent<UISlicedSprite>();
			Checkbox check = grid.m_prefab.AddComponent<Checkbox>();
			check.spriteObject = sprite;
			check.functionName = "OnItemPress";
		}
		else
		{
			Button button = grid.m_prefab.AddComponent<Button>();
			button.spriteObject = sprite;
			button.m_event = "OnItemPress";
		}
		Child(grid.m_prefab.transform, "label").AddComponent<UILabel>();
		s_dropdownLists[kind] = window;
		return window;
	}

	/// <summary>A button with a caption, under the owner, that calls the owner's handler.</summary>
	private static void AddButton(Component owner, string name, string handler)
	{
		AddButton(owner, owner.transform, name, handler);
	}

	/// <summary>A button with a caption, under the parent, that calls the owner's handler.</summary>
	private static Button AddButton(Component owner, Transform parent, string name, string handler)
	{
		GameObject go = Child(parent, name);
		go.AddComponent<BoxCollider>();
		Button button = go.AddComponent<Button>();
		button.m_target = owner.gameObject;
		button.m_event = handler;
		go.AddComponent<UILabel>().text = name;
		return button;
	}

	private static GameObject Child(Transform parent, string name)
	{
		GameObject go = new GameObject(name);
		go.transform.parent = parent;
		return go;
	}

	/// <summary>A row of option checkboxes under a parent of their own, each calling its handler
	/// (or, unnamed, carrying its index as the parameter), with an icon when they are swatches.</summary>
	private static GameObject[] Group(Component owner, string name, string[] handlers, bool swatches)
	{
		Transform parent = Child(owner.transform, name).transform;
		GameObject[] items = new GameObject[handlers.Length];
		for (int i = 0; i < handlers.Length; i++)
		{
			items[i] = Child(parent, i.ToString());
			items[i].AddComponent<BoxCollider>();
			if (swatches)
				Child(items[i].transform, "Icon").AddComponent<UISprite>();
			Checkbox check = items[i].AddComponent<Checkbox>();
			check.option = true;
			check.startsChecked = i == 0 && !swatches;
			check.eventReceiver = owner.gameObject;
			check.functionName = handlers[i];
			if (handlers[i] == null)
				check.parameter = i.ToString();
		}
		return items;
	}

	private static Checkbox[] Checkboxes(GameObject[] items)
	{
		Checkbox[] checks = new Checkbox[items.Length];
		for (int i = 0; i < items.Length; i++)
			checks[i] = items[i].GetComponent<Checkbox>();
		return checks;
	}

	/// <summary>Each checkbox m_xCheck, dropdown m_xDropdown and slider m_xSlider of a dialog
	/// calls its owner's handler OnxCheck or OnxChange, unless it calls one already.</summary>
	private static void WireControls(Component owner)
	{
		foreach (FieldInfo field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
		{
			string name = field.Name.StartsWith("m_") ? field.Name.Substring(2) : field.Name;
			string handler = null;
			if (field.FieldType == typeof(Checkbox))
				handler = Handler(owner, name);
			else if (field.FieldType == typeof(DropdownBox) && name.EndsWith("Dropdown"))
				handler = Handler(owner, name.Substring(0, name.Length - 8) + "Change");
			else if (field.FieldType == typeof(SliderBar) && name.EndsWith("Slider"))
				handler = Handler(owner, name.Substring(0, name.Length - 6) + "Change");
			if (handler != null)
				Wire(owner, name, handler);
		}
	}

	/// <summary>The control in the owner's field m_name calls the owner's handler.</summary>
	private static void Wire(Component owner, string name, string handler)
	{
		object control = owner.GetType().GetField("m_" + name).GetValue(owner);
		Checkbox check = control as Checkbox;
		DropdownBox dropdown = control as DropdownBox;
		SliderBar slider = control as SliderBar;
		if (check != null && check.eventReceiver == null)
		{
			check.eventReceiver = owner.gameObject;
			check.functionName = handler;
		}
		else if (dropdown != null && dropdown.m_target == null)
		{
			dropdown.m_target = owner.gameObject;
			dropdown.m_action = handler;
		}
		else if (slider != null && slider.m_event.Length == 0)
		{
			slider.m_event = handler;
		}
	}
}
