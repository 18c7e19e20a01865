/*
 * One row of the ruleset editor. When its IntegerEdit changes, the row recolours the value label
 * and stores the value in the owning RulesetDialog under m_id. Values other than 100 are tinted
 * and 100 shows white.
 */
using UnityEngine;

public class RulesetRow : MonoBehaviour
{
    public RulesetDialog m_rulesetDialog;

    public UILabel m_nameLabel;
    public IntegerEdit m_valueEdit;
    public Tooltip m_tooltip;

    public string m_id;

    private void OnIntegerEditChange(int value)
    {
        UpdateColor(value);

        m_rulesetDialog.SetValue(m_id, value);
    }

    public void UpdateColor(int value)
    {
        if (value < 100)
        {
            m_valueEdit.m_label.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        }
        else if (value > 100)
        {
            m_valueEdit.m_label.color = new Color(1.0f, 1.0f, 0.0f, 1.0f);
        }
        else
        {
            m_valueEdit.m_label.color = new Color(1.0f, 1.0f, 1.0f, 1.0f);
        }
    }
}
