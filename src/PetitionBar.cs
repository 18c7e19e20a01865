/*
 * Keeps a grid of petition buttons in step with the scenario objectives owned by this player's
 * company. It builds the grid on Awake and rebuilds it every LateUpdate. Refresh first counts the
 * visible objectives to size the ControlGrid, then walks them again to bind each cell's
 * PetitionButton to one objective. Open petition panels are tracked per objective in a dictionary
 * that the buttons also read.
 */
using UnityEngine;
using System.Collections.Generic;

public class PetitionBar : MonoBehaviour
{
    public GameState m_gameState;
    public PlayerBase m_player;
    public PetitionPanel m_panelPrefab;
    public MiniViewport m_miniViewport;
    public AudioClip m_appearanceSound, m_completeSound;
    
    private ControlGrid m_controlGrid;
    [System.NonSerialized]
    public Dictionary<ScenarioData.Objective, PetitionPanel> m_petitionPanels;
    [System.NonSerialized]
    public GameObject m_gameHud;

    public void Awake()
    {
        m_controlGrid = GetComponent<ControlGrid>();
        m_petitionPanels = new Dictionary<ScenarioData.Objective, PetitionPanel>();
        m_gameHud = GameObject.FindGameObjectWithTag("GameHUD");

        Refresh();
    }
    
    public void Refresh()
    {
        // Count petitions that belong to this player
        m_controlGrid.m_number = 0;

        ScenarioData.Objective[] objectives = m_gameState.m_scenarioManager.m_objectives;
        if (objectives != null)
        {
            foreach (ScenarioData.Objective objective in objectives)
            {
                // Objectives of other companies are skipped in both passes, so the grid shows only
                // this player's petitions.
                if (objective.m_company != m_player.m_playerData.m_companyData)
                    continue;

                // Check the visibility conditions
                if (objective.m_state == 0
                    || objective.m_state == 2
                    || objective.m_visibilityTimer > 0.001f)
                {
                    m_controlGrid.m_number++;
                }
            }
        }

        // The grid must be resized before the second pass, which indexes m_controls up to
        // m_number. The visibility test there matches the one above, so the number of bound cells
        // equals the count.
        m_controlGrid.Refresh();

        int cell = 0;

        if (objectives != null)
        {
            foreach (ScenarioData.Objective objective in objectives)
            {
                if (objective.m_company != m_player.m_playerData.m_companyData)
                    continue;

                if (objective.m_state == 0)
                {
                    if (objective.m_tasks != null)
                    {
                        foreach (ScenarioData.Task task in objective.m_tasks)
                        {
                            if (task.m_type == ScenarioData.Task.TaskType.PayBonus)
                            {
                                PetitionPanel panel;
                                // A registered panel marks the petition as already raised, so the
                                // action and panel are issued once rather than on every refresh.
                                if (!m_petitionPanels.TryGetValue(objective, out panel))
                                {
                                    m_gameState.m_actionManager.AddAction(new PetitionAction(objective, true, m_player));
                                    OpenPetitionPanel(objective);
                                }
                                break;
                            }
                        }
                    }
                }
                else if (objective.m_passedMessageState == 1)
                {
                    // State 1 is a one-shot signal: it is moved to 2 or 0 below, so the completion
                    // sound plays on a single refresh.
                    m_player.PlayFeedbackSound(m_completeSound);

                    // The panel opens only if there is text to show, either on the objective or as
                    // a localized string keyed by its name; otherwise the message is dropped by
                    // resetting to 0.
                    if (objective.m_completionText != null || Locale.TryGet("OBJECTIVE_PASSED_" + objective.m_name) != null)
                    {
                        objective.m_passedMessageState = 2;
                        PetitionPanel panel;
                        if (!m_petitionPanels.TryGetValue(objective, out panel))
                        {
                            OpenPetitionPanel(objective);
                        }
                    }
                    else
                    {
                        objective.m_passedMessageState = 0;
                    }
                }

                if (objective.m_state == 0
                    || objective.m_state == 2
                    || objective.m_visibilityTimer > 0.001f)
                {
                    PetitionButton button = m_controlGrid.m_controls[cell++].GetComponent<PetitionItem>().m_button;
                    button.m_petitionBar = this;
                    button.m_objective = objective;
                    button.Refresh();

                    // Count only controls that have been instantiated
                    if (cell == m_controlGrid.m_number)
                        break;
                }
            }
        }
    }

    /// <summary>
    /// Acts as a toggle: an existing panel gets an OnClose message, which is ignored if it has no
    /// handler. Otherwise a new instance is created from the prefab and stored.
    /// </summary>
    public void OpenPetitionPanel(ScenarioData.Objective objective)
    {
        PetitionPanel panel;
        if (m_petitionPanels.TryGetValue(objective, out panel))
        {
            panel.SendMessage("OnClose", SendMessageOptions.DontRequireReceiver);
        }
        else
        {
            panel = m_panelPrefab.CreateInstance(this, objective);
            m_petitionPanels.Add(objective, panel);
        }
    }

    public void LateUpdate()
    {
        Refresh();
    }
}
