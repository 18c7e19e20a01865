/*
 * Drives one petition button, refreshed by PetitionBar every frame: it slides in and out, paints
 * the objective's person as a layered portrait, shows a completion percentage or a pulsing
 * question mark, and keeps one map arrow per objective location. Placement comes from two animated
 * values: the objective's visibility timer, which is stored on the objective, and a local hover
 * position. The hover position rises while the pointer is over the button or its panel is open.
 */
using UnityEngine;

public class PetitionButton : MonoBehaviour
{
    public UISprite m_questionMark;
    public UITexture m_portrait;
    public UILabel m_label;
    public SelectionArrow m_arrowPrefab;

    [System.NonSerialized]
    public PetitionBar m_petitionBar;
    [System.NonSerialized]
    public ScenarioData.Objective m_objective;

    private bool m_hovering;
    private float m_position;
    /// <summary>
    /// -2 forces the first Refresh to update the label, and -1 marks question-mark mode. Any other
    /// value is the completion last drawn, so label work happens only when it changes.
    /// </summary>
    private int m_lastCompletion = -2;
    [System.NonSerialized]
    private string m_lastPerson;
    [System.NonSerialized]
    private SelectionArrow[] m_arrows;

    public void Refresh()
    {
        PetitionPanel panel;
        m_petitionBar.m_petitionPanels.TryGetValue(m_objective, out panel);

        int state = m_objective.m_state;

        bool hover = m_hovering || (panel != null);

        if (state == 3
            || state == 4
            || state == 1)
        {
            // Objectives in states 1, 3 and 4 fade out at 8 units per second down to 0; all other
            // states grow toward 1.
            m_objective.m_visibilityTimer = Mathf.Max(0.0f, m_objective.m_visibilityTimer - Time.deltaTime * 8.0f);
        }
        else
        {
            // Sound effect
            if (m_objective.m_visibilityTimer < 0.05f)
                m_petitionBar.m_player.PlayFeedbackSound(m_petitionBar.m_appearanceSound);
            // The 0.05 floor means the appearance sound plays only on the first frame after the
            // timer had dropped below it. At 60 fps, 0 plus 0.133 gives 0.133, so the next frame
            // no longer qualifies.
            m_objective.m_visibilityTimer = Mathf.Clamp(m_objective.m_visibilityTimer + Time.deltaTime * 8.0f, 0.05f, 1.0f);
        }

        if (hover)
        {
            m_position = Mathf.Min(1.0f, m_position + Time.deltaTime * 8.0f);
        }
        else
        {
            m_position = Mathf.Max(0.0f, m_position - Time.deltaTime * 8.0f);
        }

        // Timer 1 with position 0 gives x = -30; timer 1 with position 0.5 gives x = 4.5; timer 0
        // with position 0 gives the fully hidden -99.
        float hiddenPosition = Mathf.Lerp(-99, -30, m_objective.m_visibilityTimer);
        transform.localPosition = new Vector3(Mathf.Lerp(hiddenPosition, 39.0f, m_position), 0, 0);

        m_portrait.enabled = m_position > 0.01f;
        // The portrait is rebuilt only while it is visible and the person has changed, so texture
        // setup is not repeated each frame.
        if (m_portrait.enabled && m_lastPerson != m_objective.m_person)
        {
            if (m_lastPerson == null)
            {
                // Create a new material, so we won't change the random person material
                m_portrait.material = (Material)Instantiate(m_portrait.material);
            }

            m_lastPerson = m_objective.m_person;

            PersonDataStore.PersonInfo person = DataStoreManager.GetPersonInfo(m_lastPerson);

            Material mat = m_portrait.material;
            mat.mainTexture = person.m_head[0];
            mat.SetTexture("_MaskTex", person.m_headMask[0]);

            mat.SetTexture("_MainTexB", person.m_hair[0]);
            mat.SetTexture("_MaskTexB", person.m_hairMask[0]);
            mat.SetTexture("_MainTexC", person.m_eyes[0]);
            mat.SetTexture("_MainTexD", person.m_eyeBrows[0]);
            mat.SetTexture("_MainTexE", person.m_mouth[0]);
            mat.SetTexture("_MainTexF", person.m_moustaches[0]);
            mat.SetTexture("_MaskTexF", person.m_moustachesMask[0]);
            mat.SetTexture("_MainTexG", person.m_nose[0]);
            mat.SetTexture("_MainTexH", person.m_glasses[0]);

            // Shirt
            mat.SetTexture("_MainTexI", person.m_shirt[0]);
            mat.SetTexture("_MaskTexI", person.m_shirtMask[0]);

            // The seed is copied from the objective and advanced by each palette draw, so the same
            // objective yields the same colors. The draws must stay in shirt, hair, hat, skin
            // order. A missing palette uses the fixed color and consumes no draw.
            ulong seed = m_objective.m_randomSeed;

            // Assign colors from corresponding color palettes
            if (person.m_shirtPalette != null)
            {
                mat.SetColor("_MaskedColorR1", person.m_shirtPalette.GetColor(FixedMath.Random(ref seed, (uint)person.m_shirtPalette.m_colors.Length)));
            }
            else
            {
                mat.SetColor("_MaskedColorR1", person.m_shirtColor);
            }

            if (person.m_hairPalette != null)
            {
                mat.SetColor("_MaskedColorG0", person.m_hairPalette.GetColor(FixedMath.Random(ref seed, (uint)person.m_hairPalette.m_colors.Length)));
            }
            else
            {
                mat.SetColor("_MaskedColorG0", person.m_hairColor);
            }

            if (person.m_hatPalette != null)
            {
                mat.SetColor("_MaskedColorB1", person.m_hatPalette.GetColor(FixedMath.Random(ref seed, (uint)person.m_hatPalette.m_colors.Length)));
            }
            else
            {
                mat.SetColor("_MaskedColorB1", person.m_hatColor);
            }

            if (person.m_skinPalette != null)
            {
                mat.SetColor("_MaskedColorB0", person.m_skinPalette.GetColor(FixedMath.Random(ref seed, (uint)person.m_skinPalette.m_colors.Length)));
            }
            else
            {
                mat.SetColor("_MaskedColorB0", person.m_skinColor);
            }
        }

        int numArrows = 0;

        if (state != 0)
        {
            if (m_lastCompletion != m_objective.m_completion)
            {
                m_label.enabled = true;
                m_questionMark.enabled = false;
                m_label.text = string.Format("{0}%", m_objective.m_completion);
                // Red falls and green rises with completion: 0% gives (1, 0.25), 50% gives (1, 1)
                // and 100% gives (0, 1).
                m_label.color = new Color(Mathf.Min(1.0f, 2.0f - m_objective.m_completion * 0.02f), Mathf.Min(1.0f, 0.25f + m_objective.m_completion * 0.015f), 0.0f);
                m_lastCompletion = m_objective.m_completion;
            }
            if (state == 2)
            {
                // Only state 2 asks for arrows, one per location; every other state asks for zero,
                // which destroys existing arrows below.
                numArrows = m_objective.m_locations.Length;
            }
        }
        else
        {
            if (m_lastCompletion != -1)
            {
                m_label.enabled = false;
                m_questionMark.enabled = true;
                m_lastCompletion = -1;
            }
            // Alpha pulses between 0.2 and 1.0 on real time, so it keeps animating when game time
            // is scaled.
            m_questionMark.color = new Color(1.0f, 1.0f, 1.0f, 0.6f + Mathf.Sin(Time.realtimeSinceStartup * 8.0f) * 0.4f);
        }

        bool arrowsChanged = false;

        // The arrow set is recreated whole whenever its size differs; a count of zero leaves
        // m_arrows null.
        if ((m_arrows != null ? m_arrows.Length : 0) != numArrows)
        {
            if (m_arrows != null)
            {
                foreach (SelectionArrow arrow in m_arrows)
                {
                    GameObject.Destroy(arrow.gameObject);
                }
                m_arrows = null;
            }

            if (numArrows > 0)
            {
                m_arrows = new SelectionArrow[numArrows];

                for (int i = 0; i < numArrows; i++)
                {
                    SelectionArrow arrow = ((GameObject)Instantiate(m_arrowPrefab.gameObject)).GetComponent<SelectionArrow>();
                    // Arrows live under the HUD object rather than under this button, which is why
                    // OnDestroy removes them explicitly.
                    arrow.transform.parent = m_petitionBar.m_gameHud.transform;
                    arrow.m_miniViewport = m_petitionBar.m_miniViewport;
                    m_arrows[i] = arrow;
                }
                arrowsChanged = true;
            }
        }

        if (state == 2)
        {
            for (int i = 0; i < m_objective.m_locations.Length; i++)
            {
                SelectionArrow arrow = m_arrows[i];
                arrow.m_position = m_objective.m_locations[i].m_position;

                uint argb = m_objective.m_locations[i].m_color;
                // The stored value is read as ARGB; its alpha byte is ignored and the arrow is
                // made opaque.
                arrow.m_color = new Color32((byte)((argb >> 16) & 0xFF), (byte)((argb >> 8) & 0xFF), (byte)((argb >> 0) & 0xFF), (byte)255);
                if (panel != null && panel.m_hoverLocation == i)
                {
                    // Make the arrow a little brighter
                    arrow.m_color += new Color(0.5f, 0.5f, 0.5f, 0.0f);
                }

                if (arrowsChanged)
                {
                    // Arrow Refresh runs only on the frame the arrows are created; later frames
                    // only update the position and color fields.
                    arrow.Refresh();
                }
            }
        }
    }

    public void OnHover(bool isOver)
    {
        m_hovering = isOver;
    }

    public void OnPress(bool clicked)
    {
        if (clicked)
        {
            if (m_objective.m_state == 0)
            {
                // Pressing a state 0 petition queues a PetitionAction before the panel toggles, so
                // pressing while the panel is open closes it.
                m_petitionBar.m_gameState.m_actionManager.AddAction(new PetitionAction(m_objective, true, m_petitionBar.m_player));
            }

            m_petitionBar.OpenPetitionPanel(m_objective);
        }
    }

    private void OnDestroy()
    {
        if (m_arrows != null)
        {
            foreach (SelectionArrow arrow in m_arrows)
            {
                // Arrows already destroyed elsewhere compare equal to null under Unity's object
                // comparison and are skipped.
                if (arrow != null)
                {
                    GameObject.Destroy(arrow.gameObject);
                }
            }
            m_arrows = null;
        }
    }
}
