/*
 * A dialog for one scenario objective: a person's portrait, the objective text with colored,
 * clickable location names, and OK, reject and close buttons. CreateInstance builds the panel and
 * its own portrait material and then calls Refresh. Update calls Refresh every frame; Refresh uses
 * the color that m_colorTest sampled to find the hovered location and rebuilds the text through
 * GenerateObjectiveText, FormatLocationList and GetLocationName. A task of type 9 starts
 * m_scenarioCompletedTimer. Once such a task reaches state 3, Update counts the timer down, saves
 * the game to a campaign file, and OK then returns to the main menu. The other close paths remove
 * the objective from the petition bar and destroy the panel.
 */
using System;
using System.IO;
using UnityEngine;
using System.Runtime.InteropServices;
using System.Collections.Generic;

public class PetitionPanel : DialogWindow
{
    public UILabel m_progressionLabel;
    public UITexture m_portrait;
    public Button m_okButton;
    public Button m_rejectButton;
    public Button m_closeButton;
    public BoxCollider m_textArea;
    public UILabel m_nameLabel;
    public UILabel m_descLabel;
    public VertexColorTest m_colorTest;
    [System.NonSerialized]
    public ScenarioData.Objective m_objective;
    [System.NonSerialized]
    public PetitionBar m_petitionBar;
    [System.NonSerialized]
    public int m_hoverLocation = -1;
    [System.NonSerialized]
    private GameState m_gameState;
    [System.NonSerialized]
    private PlayerBase m_player;
    private float m_scenarioCompletedTimer;

    public PetitionPanel()
    {
        return;
    }

    public PetitionPanel CreateInstance(PetitionBar petitionBar, ScenarioData.Objective objective)
    {
        // Called on the prefab: the fields are set on the newly created panel, not on this one.
        PetitionPanel petitionPanel = (PetitionPanel)CreateInstance();
        petitionPanel.m_petitionBar = petitionBar;
        petitionPanel.m_objective = objective;
        petitionPanel.m_gameState = UnityEngine.GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
        petitionPanel.m_player = UnityEngine.GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
        // The material is copied so that setting the portrait textures and colors does not change
        // the material shared by other panels.
        Material portraitMaterial = (Material)UnityEngine.Object.Instantiate(petitionPanel.m_portrait.material);
        PersonDataStore.PersonInfo personInfo = DataStoreManager.GetPersonInfo(objective.m_person);
        // Only the first variant of each face and clothing part is used.
        portraitMaterial.mainTexture = personInfo.m_head[0];
        portraitMaterial.SetTexture("_MaskTex", personInfo.m_headMask[0]);
        portraitMaterial.SetTexture("_MainTexB", personInfo.m_hair[0]);
        portraitMaterial.SetTexture("_MaskTexB", personInfo.m_hairMask[0]);
        portraitMaterial.SetTexture("_MainTexC", personInfo.m_eyes[0]);
        portraitMaterial.SetTexture("_MainTexD", personInfo.m_eyeBrows[0]);
        portraitMaterial.SetTexture("_MainTexE", personInfo.m_mouth[0]);
        portraitMaterial.SetTexture("_MainTexF", personInfo.m_moustaches[0]);
        portraitMaterial.SetTexture("_MaskTexF", personInfo.m_moustachesMask[0]);
        portraitMaterial.SetTexture("_MainTexG", personInfo.m_nose[0]);
        portraitMaterial.SetTexture("_MainTexH", personInfo.m_glasses[0]);
        portraitMaterial.SetTexture("_MainTexI", personInfo.m_shirt[0]);
        portraitMaterial.SetTexture("_MaskTexI", personInfo.m_shirtMask[0]);
        // The seed is copied locally and advanced by each palette draw, so the same objective
        // always gives the same colors. The draws must stay in this order (shirt, hair, hat,
        // skin), and a part without a palette uses its fixed color and does not advance the seed.
        ulong randomSeed = objective.m_randomSeed;
        if (personInfo.m_shirtPalette != null)
        {
            portraitMaterial.SetColor("_MaskedColorR1", personInfo.m_shirtPalette.GetColor(FixedMath.Random(ref randomSeed, (uint)personInfo.m_shirtPalette.m_colors.Length)));
        }
        else
        {
            portraitMaterial.SetColor("_MaskedColorR1", personInfo.m_shirtColor);
        }
        if (personInfo.m_hairPalette != null)
        {
            portraitMaterial.SetColor("_MaskedColorG0", personInfo.m_hairPalette.GetColor(FixedMath.Random(ref randomSeed, (uint)personInfo.m_hairPalette.m_colors.Length)));
        }
        else
        {
            portraitMaterial.SetColor("_MaskedColorG0", personInfo.m_hairColor);
        }
        if (personInfo.m_hatPalette != null)
        {
            portraitMaterial.SetColor("_MaskedColorB1", personInfo.m_hatPalette.GetColor(FixedMath.Random(ref randomSeed, (uint)personInfo.m_hatPalette.m_colors.Length)));
        }
        else
        {
            portraitMaterial.SetColor("_MaskedColorB1", personInfo.m_hatColor);
        }
        if (personInfo.m_skinPalette != null)
        {
            portraitMaterial.SetColor("_MaskedColorB0", personInfo.m_skinPalette.GetColor(FixedMath.Random(ref randomSeed, (uint)personInfo.m_skinPalette.m_colors.Length)));
        }
        else
        {
            portraitMaterial.SetColor("_MaskedColorB0", personInfo.m_skinColor);
        }
        string personName = Locale.TryGet(string.Concat("PERSON_NAME_", personInfo.m_name));
        // A name with no locale entry is shown as empty.
        petitionPanel.m_nameLabel.text = (personName == null ? string.Empty : personName);
        petitionPanel.m_portrait.material = portraitMaterial;
        petitionPanel.Refresh();
        return petitionPanel;
    }

    private void Refresh()
    {
        bool canReject;
        // An alpha of zero means nothing was sampled, so no location is hovered.
        if (this.m_colorTest.m_currentColor.a != 0f)
        {
            // Each channel is rounded to 0-255 and packed as 0xRRGGBB, the same layout as the low
            // 24 bits of a location color.
            uint red = (uint)(this.m_colorTest.m_currentColor.r * 255f + 0.5f);
            uint green = (uint)(this.m_colorTest.m_currentColor.g * 255f + 0.5f);
            uint blue = (uint)(this.m_colorTest.m_currentColor.b * 255f + 0.5f);
            uint sampledColor = red << 16 | green << 8 | blue;
            int hoverLocation = -1;
            for (int i = 0; i < this.m_objective.m_locations.Length; i++)
            {
                // A location matches on its base color, or, when it is the currently hovered one,
                // on its brightened color, because GetLocationName draws the hovered name
                // brightened. If several locations match, the last one wins.
                if ((this.m_objective.m_locations[i].m_color & 16777215) == sampledColor)
                {
                    hoverLocation = i;
                }
                else if (this.m_hoverLocation != i)
                {
                    continue;
                }
                uint locationColor = this.m_objective.m_locations[i].m_color;
                // Brightening adds 128 to each channel and caps it at 255; for example, 0x204080
                // becomes 0xA0C0FF.
                uint brightRed = (uint)Mathf.Min((float)((locationColor >> 16 & 255) + 128), 255f);
                uint brightGreen = (uint)Mathf.Min((float)((locationColor >> 8 & 255) + 128), 255f);
                uint brightBlue = (uint)Mathf.Min((float)((locationColor & 255) + 128), 255f);
                if ((brightRed << 16 | brightGreen << 8 | brightBlue) != sampledColor)
                {
                    continue;
                }
                hoverLocation = i;
            }
            this.m_hoverLocation = hoverLocation;
        }
        else
        {
            this.m_hoverLocation = -1;
        }
        ScenarioData.Task[] tasks = this.m_objective.m_tasks;
        for (int j = 0; j < tasks.Length; j++)
        {
            // The completion timer starts at 0.2 only while it is zero; after the save it is -1,
            // so it is not started again.
            if (tasks[j].m_type == 9 && this.m_scenarioCompletedTimer == 0f)
            {
                this.m_scenarioCompletedTimer = 0.2f;
            }
        }
        this.m_descLabel.text = PetitionPanel.GenerateObjectiveText(this.m_objective, this.m_hoverLocation, true);
        // The sample is cleared so that the next Refresh uses only a color sampled after this one.
        this.m_colorTest.m_currentColor = new UnityEngine.Color(0f, 0f, 0f, 0f);
        // The text collider's height follows the label's rendered height so that clicks land on
        // the whole text.
        this.m_textArea.size = new UnityEngine.Vector3(this.m_textArea.size.x, this.m_descLabel.relativeSize.y * this.m_descLabel.transform.localScale.y, this.m_textArea.size.z);
        // Reject is offered only for a non-mandatory objective in state 0 or 2, while no
        // completion is running; OnReject checks the same rule again.
        canReject = !this.m_objective.m_mandatory && this.m_scenarioCompletedTimer <= 0f && (this.m_objective.m_state == 0 || this.m_objective.m_state == 2);
        if (canReject != this.m_rejectButton.gameObject.active)
        {
            this.m_rejectButton.gameObject.SetActiveRecursively(canReject);
        }
    }

    /// <summary>
    /// Builds the objective text. With colors set, it adds bracketed hex color tags that end in
    /// [-]. When m_passedMessageState is 2, only the completion message is returned.
    /// </summary>
    public static string GenerateObjectiveText(ScenarioData.Objective objective, int hoverLocation, bool colors)
    {
        string str;
        if (objective.m_passedMessageState != 2)
        {
            string descriptionText = objective.m_descriptionText;
            if (descriptionText == null)
            {
                // An explicit description text takes priority; otherwise it is looked up by the
                // objective's name, and it falls back to empty.
                descriptionText = Locale.TryGet(string.Concat("OBJECTIVE_DESCRIPTION_", objective.m_name));
            }
            string description = (descriptionText == null ? string.Empty : descriptionText);
            bool previousFinished = true;
            string taskLines = string.Empty;
            // previousFinished starts true and afterwards holds whether the previous task is in state 3, so
            // progress is shown for the first task and for each task that follows a finished one.
            for (int i = 0; i < objective.m_tasks.Length; i++)
            {
                // Types 0 and 9 produce no line but still update previousFinished below.
                if (objective.m_tasks[i].m_type != 9 && objective.m_tasks[i].m_type != 0)
                {
                    string taskLine = string.Empty;
                    switch (objective.m_tasks[i].m_type)
                    {
                        case 1:
                        {
                            // A null or empty vehicle type gives the generic line text; the plural
                            // key is used for any target other than 1.
                            if (objective.m_tasks[i].m_vehicleType == null || !(objective.m_tasks[i].m_vehicleType != string.Empty))
                            {
                                object[] args = new object[1];
                                args[0] = objective.m_tasks[i].m_targetNumber;
                                taskLine = string.Format(Locale.Get((objective.m_tasks[i].m_targetNumber == 1 ? "GUI_TASK_BUILD_LINE" : "GUI_TASK_BUILD_LINES")), args);
                            }
                            else
                            {
                                object[] args = new object[2];
                                args[0] = objective.m_tasks[i].m_targetNumber;
                                args[1] = Locale.Get(string.Concat("GUI_ITEM_SMALL_", objective.m_tasks[i].m_vehicleType));
                                taskLine = string.Format(Locale.Get((objective.m_tasks[i].m_targetNumber == 1 ? "GUI_TASK_BUILD_X_LINE" : "GUI_TASK_BUILD_X_LINES")), args);
                            }
                            break;
                        }
                        case 2:
                        {
                            // The social group number is cast to the enum, and its name forms the
                            // locale key.
                            string groupName = Locale.Get(string.Concat("GUI_ITEM_SMALL_PLURAL_", ((CitizenData.SocialGroup)objective.m_tasks[i].m_socialGroup).ToString()));
                            string vehicleTypeName = string.Empty;
                            // For selectType 1 the wording refers to new lines and for selectType
                            // 2 to new vehicles. Each decides singular or plural from the nearest
                            // earlier task of type 1 or type 5, and is singular when there is
                            // none. Other selectType values use the general transport text.
                            if (objective.m_tasks[i].m_selectType != 1)
                            {
                                if (objective.m_tasks[i].m_selectType != 2)
                                {
                                    if (objective.m_tasks[i].m_vehicleType == null || !(objective.m_tasks[i].m_vehicleType != string.Empty))
                                    {
                                        str = Locale.Get("GUI_TASK_TRANSPORT");
                                    }
                                    else
                                    {
                                        str = Locale.Get("GUI_TASK_TRANSPORT_VEHICLETYPE");
                                        vehicleTypeName = Locale.Get(string.Concat("GUI_ITEM_SMALL_PLURAL_", objective.m_tasks[i].m_vehicleType));
                                    }
                                }
                                else
                                {
                                    bool plural = false;
                                    for (int j = i - 1; j >= 0; j--)
                                    {
                                        if (objective.m_tasks[j].m_type == 5)
                                        {
                                            plural = objective.m_tasks[j].m_targetNumber > 1;
                                            break;
                                        }
                                    }
                                    str = Locale.Get((plural ? "GUI_TASK_TRANSPORT_NEWVEHICLES" : "GUI_TASK_TRANSPORT_NEWVEHICLE"));
                                }
                            }
                            else
                            {
                                bool plural = false;
                                for (int k = i - 1; k >= 0; k--)
                                {
                                    if (objective.m_tasks[k].m_type == 1)
                                    {
                                        plural = objective.m_tasks[k].m_targetNumber > 1;
                                        break;
                                    }
                                }
                                str = Locale.Get((plural ? "GUI_TASK_TRANSPORT_NEWLINES" : "GUI_TASK_TRANSPORT_NEWLINE"));
                            }
                            // All three arguments are always passed; string.Format ignores any
                            // that the chosen pattern does not use.
                            taskLine = string.Format(str, objective.m_tasks[i].m_targetNumber, groupName, vehicleTypeName);
                            break;
                        }
                        case 3:
                        {
                            // A social group of -1 selects the wording without a group.
                            str = Locale.Get((objective.m_tasks[i].m_socialGroup == -1 ? "GUI_TASK_REPUTATION" : "GUI_TASK_REPUTATION_AMONG"));
                            object[] args = new object[2];
                            args[0] = Locale.FormatPercentage(objective.m_tasks[i].m_targetNumber);
                            args[1] = Locale.Get(string.Concat("GUI_ITEM_SMALL_PLURAL_", ((CitizenData.SocialGroup)objective.m_tasks[i].m_socialGroup).ToString()));
                            taskLine = string.Format(str, args);
                            break;
                        }
                        case 4:
                        {
                            // A target factor of -1 selects the wording without growth. The target
                            // is multiplied by 100 before money formatting, and the factor is
                            // shown minus 100; for example, a factor of 120 shows as 20.
                            str = Locale.Get((objective.m_tasks[i].m_targetFactor != -1 ? "GUI_TASK_MONEY_GROW" : "GUI_TASK_MONEY"));
                            object[] args = new object[2];
                            args[0] = Locale.FormatMoneyLong(objective.m_tasks[i].m_targetNumber * 100L);
                            args[1] = Locale.FormatPercentage(objective.m_tasks[i].m_targetFactor - 100);
                            taskLine = string.Format(str, args);
                            break;
                        }
                        case 5:
                        {
                            if (objective.m_tasks[i].m_vehicleType == null || !(objective.m_tasks[i].m_vehicleType != string.Empty))
                            {
                                object[] args = new object[1];
                                args[0] = objective.m_tasks[i].m_targetNumber;
                                taskLine = string.Format(Locale.Get((objective.m_tasks[i].m_targetNumber == 1 ? "GUI_TASK_PURCHASE_VEHICLE" : "GUI_TASK_PURCHASE_VEHICLES")), args);
                            }
                            else
                            {
                                object[] args = new object[2];
                                args[0] = objective.m_tasks[i].m_targetNumber;
                                object[] keyParts = new object[2];
                                // The vehicle name key is singular for a target of 1 and plural
                                // otherwise.
                                keyParts[0] = (objective.m_tasks[i].m_targetNumber == 1 ? "GUI_ITEM_SMALL_VEHICLE_" : "GUI_ITEM_SMALL_PLURAL_");
                                keyParts[1] = objective.m_tasks[i].m_vehicleType;
                                args[1] = Locale.Get(string.Concat(keyParts));
                                taskLine = string.Format(Locale.Get((objective.m_tasks[i].m_targetNumber == 1 ? "GUI_TASK_PURCHASE_X_VEHICLE" : "GUI_TASK_PURCHASE_X_VEHICLES")), args);
                            }
                            break;
                        }
                        case 6:
                        {
                            str = Locale.Get((objective.m_tasks[i].m_socialGroup == -1 ? "GUI_TASK_COVERAGE" : "GUI_TASK_COVERAGE_AMONG"));
                            object[] args = new object[2];
                            args[0] = Locale.FormatPercentage(objective.m_tasks[i].m_targetNumber);
                            args[1] = Locale.Get(string.Concat("GUI_ITEM_SMALL_PLURAL_", ((CitizenData.SocialGroup)objective.m_tasks[i].m_socialGroup).ToString()));
                            taskLine = string.Format(str, args);
                            break;
                        }
                        case 7:
                        {
                            if (objective.m_tasks[i].m_socialGroup != -1)
                            {
                                str = Locale.Get((objective.m_tasks[i].m_targetFactor != -1 ? "GUI_TASK_POPULATION_GROW_AMONG" : "GUI_TASK_POPULATION_AMONG"));
                            }
                            else
                            {
                                str = Locale.Get((objective.m_tasks[i].m_targetFactor != -1 ? "GUI_TASK_POPULATION_GROW" : "GUI_TASK_POPULATION"));
                            }
                            object[] args = new object[3];
                            args[0] = Locale.FormatNumberLarge(objective.m_tasks[i].m_targetNumber);
                            args[1] = Locale.FormatPercentage(objective.m_tasks[i].m_targetFactor - 100);
                            args[2] = Locale.Get(string.Concat("GUI_ITEM_SMALL_PLURAL_", ((CitizenData.SocialGroup)objective.m_tasks[i].m_socialGroup).ToString()));
                            taskLine = string.Format(str, args);
                            break;
                        }
                        case 8:
                        {
                            str = Locale.Get((objective.m_tasks[i].m_targetFactor != -1 ? "GUI_TASK_COMPANYVALUE_GROW" : "GUI_TASK_COMPANYVALUE"));
                            object[] args = new object[2];
                            args[0] = Locale.FormatMoneyLong(objective.m_tasks[i].m_targetNumber * 100L);
                            args[1] = Locale.FormatPercentage(objective.m_tasks[i].m_targetFactor - 100);
                            taskLine = string.Format(str, args);
                            break;
                        }
                    }
                    // Each location field is a bitmask of location indexes. No "from" mask gives
                    // TO, equal masks give BETWEEN, no "to" mask gives FROM, and two different
                    // masks give FROM_TO.
                    if (objective.m_tasks[i].m_fromLocations != 0 || objective.m_tasks[i].m_toLocations != 0)
                    {
                        string locationText = string.Empty;
                        if (objective.m_tasks[i].m_fromLocations == 0)
                        {
                            locationText = string.Format(Locale.Get("GUI_TASK_LOCATION_TO"), PetitionPanel.FormatLocationList(objective, objective.m_tasks[i].m_toLocations, hoverLocation, colors));
                        }
                        else if (objective.m_tasks[i].m_fromLocations != objective.m_tasks[i].m_toLocations)
                        {
                            locationText = (objective.m_tasks[i].m_toLocations == 0 ? string.Format(Locale.Get("GUI_TASK_LOCATION_FROM"), PetitionPanel.FormatLocationList(objective, objective.m_tasks[i].m_fromLocations, hoverLocation, colors)) : string.Format(Locale.Get("GUI_TASK_LOCATION_FROM_TO"), PetitionPanel.FormatLocationList(objective, objective.m_tasks[i].m_fromLocations, hoverLocation, colors), PetitionPanel.FormatLocationList(objective, objective.m_tasks[i].m_toLocations, hoverLocation, colors)));
                        }
                        else
                        {
                            locationText = string.Format(Locale.Get("GUI_TASK_LOCATION_BETWEEN"), PetitionPanel.FormatLocationList(objective, objective.m_tasks[i].m_fromLocations, hoverLocation, colors));
                        }
                        taskLine = string.Format(Locale.Get("GUI_TASK_TARGET_LOCATION"), taskLine, locationText);
                    }
                    // Progress is added only in colored text, for the first task and for any task
                    // that follows a finished one.
                    if (previousFinished && colors)
                    {
                        string completion = Locale.FormatPercentage(objective.m_tasks[i].m_completion);
                        object[] args = new object[2];
                        args[0] = taskLine;
                        // The percentage color runs from red to green: red = min(255, 512 -
                        // c*512/100), green = min(255, 64 + c*448/100), blue = 0. So 0 gives
                        // 0xFF4000, 50 gives 0xFFFF00 and 100 gives 0x00FF00.
                        args[1] = string.Format("[{1:X6}]{0}[-]", completion, Mathf.Min(255, 512 - objective.m_tasks[i].m_completion * 512 / 100) << 16 | Mathf.Min(255, 64 + objective.m_tasks[i].m_completion * 448 / 100) << 8);
                        taskLine = string.Format(Locale.Get("GUI_TASK_TARGET_COMPLETION"), args);
                    }
                    // Every task line starts with a newline and two tabs, so the list starts on a
                    // new line.
                    taskLines = string.Concat(taskLines, "\n\t\t", taskLine);
                }
                previousFinished = objective.m_tasks[i].m_state == 3;
            }
            string rewards = string.Empty;
            // The reward block appears only when there is prize money or prize reputation, and a
            // separator is added only when both are present.
            if (objective.m_prizeMoney != 0 || objective.m_prizeReputation != 0)
            {
                rewards = (!colors ? string.Concat("\n\n", Locale.Get("GUI_OBJECTIVE_REWARD_TITLE"), "\n\n\t\t") : string.Concat("\n\n[FFFFFF]", Locale.Get("GUI_OBJECTIVE_REWARD_TITLE"), "[-]\n\n\t\t"));
                if (objective.m_prizeMoney != 0)
                {
                    object[] args = new object[1];
                    args[0] = Locale.FormatMoneyLong(objective.m_prizeMoney);
                    rewards = string.Concat(rewards, string.Format(Locale.Get("GUI_OBJECTIVE_REWARD_CASH"), args));
                }
                if (objective.m_prizeReputation != 0)
                {
                    if (objective.m_prizeMoney != 0)
                    {
                        rewards = string.Concat(rewards, "\n\t\t");
                    }
                    object[] args = new object[1];
                    args[0] = Locale.FormatPercentage(objective.m_prizeReputation);
                    rewards = string.Concat(rewards, string.Format(Locale.Get("GUI_OBJECTIVE_REWARD_REPUTATION"), args));
                }
            }
            if (colors)
            {
                object[] args = new object[3];
                args[0] = description;
                args[1] = taskLines;
                args[2] = rewards;
                str = string.Format("[FFFFFF]{0}[-]\n{1}{2}", args);
            }
            else
            {
                object[] args = new object[3];
                args[0] = description;
                args[1] = taskLines;
                args[2] = rewards;
                str = string.Format("{0}\n{1}{2}", args);
            }
        }
        else
        {
            // The completion text falls back to a locale lookup by the objective's name, and then
            // to empty.
            string completionText = objective.m_completionText;
            if (completionText == null)
            {
                completionText = Locale.TryGet(string.Concat("OBJECTIVE_PASSED_", objective.m_name));
            }
            string message = (completionText == null ? string.Empty : completionText);
            if (!colors)
            {
                str = message;
            }
            else
            {
                object[] args = new object[1];
                args[0] = message;
                str = string.Format("[FFFFFF]{0}[-]", args);
            }
        }
        return str;
    }

    private static string GetLocationName(ScenarioData.Objective objective, int index, int hoverLocation, bool colors)
    {
        string plainName;
        string locationName;
        // A location without a building is named by the letter for its index (0 gives 'A', 2 gives
        // 'C'). The letter is used as a locale key suffix and is shown as-is when no entry exists.
        if (objective.m_locations[index].m_buildingID == null)
        {
            string letter = ((char)(65 + index)).ToString();
            string localizedName = Locale.TryGet(string.Concat("LOCATION_", objective.m_name, "_", letter));
            plainName = (localizedName == null ? letter : localizedName);
        }
        else
        {
            plainName = BuildingData.GetBuildingName(objective.m_locations[index].m_buildingID);
        }
        if (!colors)
        {
            locationName = plainName;
        }
        else
        {
            ScenarioData.Location location = objective.m_locations[index];
            uint color = location.m_color & 16777215;
            // The hovered location is drawn brightened, which is the color Refresh looks for to
            // keep the hover.
            if (index == hoverLocation)
            {
                uint brightRed = (uint)Mathf.Min((float)((color >> 16 & 255) + 128), 255f);
                uint brightGreen = (uint)Mathf.Min((float)((color >> 8 & 255) + 128), 255f);
                uint brightBlue = (uint)Mathf.Min((float)((color & 255) + 128), 255f);
                color = brightRed << 16 | brightGreen << 8 | brightBlue;
            }
            object[] args = new object[2];
            args[0] = color;
            args[1] = plainName;
            locationName = string.Format("[{0:X6}]{1}[-]", args);
        }
        return locationName;
    }

    /// <summary>
    /// Joins the names whose bits are set in the mask, where bit i stands for location i; the shift
    /// wraps past 31. An empty mask gives an empty string.
    /// </summary>
    private static string FormatLocationList(ScenarioData.Objective objective, int locations, int hoverLocation, bool colors)
    {
        string locationName = string.Empty;
        int count = 0;
        int length = objective.m_locations.Length;
        // The first pass counts the set bits and keeps only the first name.
        for (int i = 0; i < length; i++)
        {
            if ((locations & 1 << (i & 31)) != 0)
            {
                count++;
                if (count == 1)
                {
                    locationName = PetitionPanel.GetLocationName(objective, i, hoverLocation, colors);
                }
            }
        }
        if (count > 1)
        {
            int listed = 0;
            // The second pass adds each later name: PATTERN2 for the last one and PATTERN1
            // otherwise. For example, mask 0b1011 gives A, then PATTERN1(A, B), then
            // PATTERN2(that, D).
            for (int j = 0; j < length; j++)
            {
                if ((locations & 1 << (j & 31)) != 0)
                {
                    listed++;
                    if (listed != 1)
                    {
                        locationName = string.Format((listed == count ? Locale.Get("GUI_TASK_LOCATION_PATTERN2") : Locale.Get("GUI_TASK_LOCATION_PATTERN1")), locationName, PetitionPanel.GetLocationName(objective, j, hoverLocation, colors));
                    }
                }
            }
        }
        return locationName;
    }

    private void Update()
    {
        this.Refresh();
        // While the completion timer runs, OK and close are hidden and a saving message is shown.
        if (this.m_scenarioCompletedTimer > 0f)
        {
            if (this.m_okButton.gameObject.active)
            {
                this.m_okButton.gameObject.SetActiveRecursively(false);
            }
            if (this.m_closeButton.gameObject.active)
            {
                this.m_closeButton.gameObject.SetActiveRecursively(false);
            }
            this.m_progressionLabel.text = Locale.Get("GUI_dialog-savinggame");
            bool endReached = false;
            // The end is reached when a type 9 task is in state 3, or when the objective has no
            // tasks.
            if (this.m_objective.m_tasks != null)
            {
                ScenarioData.Task[] tasks = this.m_objective.m_tasks;
                int length = tasks.Length;
                for (int i = 0; i < length; i++)
                {
                    ScenarioData.Task task = tasks[i];
                    if (task.m_type == 9 && task.m_state == 3)
                    {
                        endReached = true;
                    }
                }
            }
            else
            {
                endReached = true;
            }
            if (endReached && this.m_objective.m_state != 0)
            {
                // Each step is capped at 0.05 seconds, so the 0.2 timer always lasts at least four
                // frames, even after a long frame.
                this.m_scenarioCompletedTimer -= Mathf.Min(0.05f, Time.deltaTime);
                if (this.m_scenarioCompletedTimer <= 0f)
                {
                    // Setting the timer to -1 stops any further save and keeps the close paths
                    // blocked while OK leads to the menu.
                    this.m_scenarioCompletedTimer = -1f;
                    // The save goes under the persistent data path in Campaign/, named after the
                    // scenario, and any subfolder in that name is created first.
                    string savePath = string.Concat(UnityEngine.Application.persistentDataPath, "/Campaign/", this.m_objective.m_scenarioName, ".save");
                    Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                    string error = this.m_gameState.SaveToFile(savePath);
                    if (error != null)
                    {
                        // Commas in the error text are replaced with '<' so they do not split the
                        // dialog's options.
                        this.m_gameState.m_errorDialogPrefab.CreateInstance(base.gameObject, string.Concat("text=savefailedpattern,parameter=", error.Replace(',', '<')));
                    }
                    this.m_okButton.gameObject.SetActiveRecursively(true);
                    this.m_progressionLabel.text = string.Empty;
                    StatManager.Save();
                }
            }
        }
    }

    private void OnClose()
    {
        // Closing is ignored while the completion timer is running or after the save.
        if (this.m_scenarioCompletedTimer != 0f)
        {
            return;
        }
        if (this.m_objective != null)
        {
            this.m_petitionBar.m_petitionPanels.Remove(this.m_objective);
            this.m_objective = null;
        }
        UnityEngine.Object.Destroy(base.gameObject);
    }

    private void OnOK()
    {
        // With no completion in progress, OK just dismisses the panel. Otherwise, the menu is told
        // to open the campaign at the scenario's folder, the network is disconnected, threads are
        // shut down and the main menu loads.
        if (this.m_scenarioCompletedTimer == 0f)
        {
            if (this.m_objective != null)
            {
                this.m_petitionBar.m_petitionPanels.Remove(this.m_objective);
                this.m_objective = null;
            }
            UnityEngine.Object.Destroy(base.gameObject);
        }
        else
        {
            SessionData.m_menuTransition = new string[2];
            SessionData.m_menuTransition[0] = "campaign";
            SessionData.m_menuTransition[1] = Path.GetDirectoryName(this.m_objective.m_scenarioName);
            Singleton<Networking>.instance.Disconnect();
            this.m_gameState.SendMessage("OnShutdownThreads");
            UnityEngine.Application.LoadLevel("MainMenu");
        }
    }

    private void OnReject()
    {
        if (this.m_scenarioCompletedTimer != 0f)
        {
            return;
        }
        if (this.m_objective != null)
        {
            // The reject rule from Refresh is checked again before queuing the refusal; the panel
            // closes whether or not the refusal is queued.
            if (!this.m_objective.m_mandatory && this.m_scenarioCompletedTimer <= 0f && (this.m_objective.m_state == 0 || this.m_objective.m_state == 2))
            {
                this.m_gameState.m_actionManager.AddAction(new PetitionAction(this.m_objective, false, this.m_player));
            }
            this.m_petitionBar.m_petitionPanels.Remove(this.m_objective);
            this.m_objective = null;
        }
        UnityEngine.Object.Destroy(base.gameObject);
    }

    private void OnCancel()
    {
        if (this.m_scenarioCompletedTimer != 0f)
        {
            return;
        }
        if (this.m_objective != null)
        {
            this.m_petitionBar.m_petitionPanels.Remove(this.m_objective);
            this.m_objective = null;
        }
        UnityEngine.Object.Destroy(base.gameObject);
    }

    private void OnTextClick()
    {
        // Clicking the text moves the camera to the hovered location, if there is one.
        if (this.m_hoverLocation != -1)
        {
            CameraController cameraController = UnityEngine.GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CameraController>();
            cameraController.position = (UnityEngine.Vector3)this.m_objective.m_locations[this.m_hoverLocation].m_position;
        }
    }
}
