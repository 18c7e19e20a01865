/*
 * Legend row for a map data view, showing a title and up to two colour swatches with their labels;
 * SetColor fills each pair or hides it when its name is null.
 */
using UnityEngine;

public class MapdataArea : MonoBehaviour
{
    public UILabel m_titleLabel;
    public UILabel m_colorLabel;
    public UISprite m_colorSprite;
    public UILabel m_colorLabel2;
    public UISprite m_colorSprite2;

    public MapdataArea()
    {
    }

    /// <summary>
    /// The two pairs are handled independently. A null name hides that label and its sprite but
    /// leaves their old text and colour in place.
    /// </summary>
    public void SetColor(Color color, string name, Color color2, string name2)
    {
        if (name == null)
        {
            m_colorLabel.enabled = false;
            m_colorSprite.enabled = false;
        }
        else
        {
            m_colorLabel.text = name;
            m_colorSprite.color = color;
            m_colorLabel.enabled = true;
            m_colorSprite.enabled = true;
        }
        if (name2 == null)
        {
            m_colorLabel2.enabled = false;
            m_colorSprite2.enabled = false;
            return;
        }
        m_colorLabel2.text = name2;
        m_colorSprite2.color = color2;
        m_colorLabel2.enabled = true;
        m_colorSprite2.enabled = true;
    }
}
