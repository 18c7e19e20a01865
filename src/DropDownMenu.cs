/*
 * Draws a dropdown selector in immediate-mode GUI using three static calls per frame. Show draws
 * the button and, on a click, records the item list, the owner pair (id1, id2) and the list's
 * screen rectangle. LockGUI, while the list is open, swallows mouse events over the list and
 * records a mouse-up. Display draws the list on top and stores the item under the pointer at that
 * mouse-up. A later Show call from the same owner then returns that index, and because all state
 * is static only one list can be open at once.
 */
using UnityEngine;

public static class DropDownMenu
{
    /// <summary>
    /// Show sets this each frame its owner redraws and Display clears it, so if the owner stops
    /// calling Show the next Display closes the list.
    /// </summary>
    private static bool m_stillNeeded = false;
    private static bool m_show = false;
    private static object m_lastID1;
    private static int m_lastID2;
    private static Rect m_screenRect;
    private static Vector2 m_scrollPos;
    private static string[] m_strings;
    private static int m_selected;
    /// <summary>
    /// Selection handshake: 0 idle, 1 when LockGUI saw a mouse-up that Display has not handled yet,
    /// 2 when Display picked an item that the owner's Show has not collected yet.
    /// </summary>
    private static int m_done = 0;

    public static int Show(object id1, int id2, int selected, string[] items)
    {
        // valid checks
        int oldSelected = selected;
        // Keeps the index in range, e.g. 7 with three items becomes 2.
        selected = Mathf.Clamp(selected, 0, items.Length - 1);
        
        // draw button
        Rect l_rect = GUILayoutUtility.GetRect(new GUIContent(items[selected]), "MiniButton");
        if (GUI.Button(l_rect, items[selected], "MiniButton"))
        {
            m_show = !m_show;
            if (m_show)
            {
                m_done = 0;
                // begin dropdown
                m_stillNeeded = true;
                m_strings = items;
                m_lastID1 = id1;
                m_lastID2 = id2;
                // Converts the button corners to screen coordinates so Display can place the list
                // wherever it is drawn from.
                Vector2 l_position = GUIUtility.GUIToScreenPoint(new Vector2(l_rect.x, l_rect.y));
                m_screenRect.x = l_position.x;
                m_screenRect.y = l_position.y;
                Vector2 l_positionMax = GUIUtility.GUIToScreenPoint(new Vector2(l_rect.x + l_rect.width, l_rect.y + l_rect.height));
                m_screenRect.width = l_positionMax.x - m_screenRect.x;
                m_screenRect.height = l_positionMax.y - m_screenRect.y;
                // Moves the rectangle to start one unit below the button.
                m_screenRect.y += m_screenRect.height + 1;
                // One button-height slot plus a gap per item, e.g. four items under an 18-high
                // button give 4 × 19 + 3 = 79.
                m_screenRect.height = m_strings.Length * (m_screenRect.height + 1) + 3; //+3 for borders of Box
                // If the list would run off the bottom of the screen it opens above the button
                // instead.
                if (m_screenRect.yMax >= Screen.height)
                {
                    m_screenRect.y = l_position.y - m_screenRect.height - 1;
                }
                m_selected = selected;
            }
        }
        else if (m_show)
        {
            // id1 is an object, so == compares references and the caller must pass the same
            // instance every frame.
            if (id1 == m_lastID1 && id2 == m_lastID2)
            {
                m_stillNeeded = true;
            }
        }
        else if (m_done == 2 && id1 == m_lastID1 && id2 == m_lastID2)
        {
            selected = m_selected;
            m_done = 0;
        }
        // notify any change
        if (oldSelected != selected)
        {
            // Raising GUI.changed lets callers' change checks see a selection that arrived through
            // the dropdown.
            GUI.changed = true;
        }
        return selected;
    }

    public static void LockGUI()
    {
        if (m_show)
        {
            Event l_event = Event.current;
            if (l_event.type == EventType.MouseUp)
            {
                // first catch any mouse up to hide the drop-down list
                m_done = 1;
            }
            // then catch any mouse event to avoid selecting other things behind the drop-down list
            if (l_event.type == EventType.ScrollWheel || l_event.type == EventType.MouseDrag || l_event.type == EventType.MouseMove || l_event.type == EventType.MouseDown || l_event.type == EventType.MouseUp)
            {
                if (m_screenRect.Contains(l_event.mousePosition))
                {
                    // Marking the event used stops controls handled after this call from reacting
                    // to clicks on the list, so this must run before them.
                    l_event.Use();
                }
            }
        }
    }

    public static void Display()
    {
        if (m_show)
        {
            // Closes the list without drawing when no Show call from its owner has come since the
            // last Display.
            if (m_stillNeeded)
            {
                m_stillNeeded = false;
            }
            else
            {
                m_show = false;
                return;
            }
            // After a mouse-up the list is drawn once more so the hit test below can run, then it
            // closes.
            if (m_done != 0)
            {
                m_show = false;
            }
            Rect l_itemRect = m_screenRect;
            GUI.Box(l_itemRect, string.Empty, "Box");
            GUIStyle l_itemStyle = GUI.skin.FindStyle("MiniButton");
            // Reverses the height formula in Show, e.g. (79 − 3) / 4 − 1 = 18. Mathf.Max avoids
            // dividing by zero on an empty list.
            l_itemRect = new Rect(l_itemRect.x + 2, l_itemRect.y + 2, l_itemRect.width - 4, (l_itemRect.height - 3) / Mathf.Max(1, m_strings.Length) - 1);
            for (int i = 0; i < m_strings.Length; i++)
            {
                GUI.Button(l_itemRect, m_strings[i], l_itemStyle);
                if (m_done != 0 && l_itemRect.Contains(Event.current.mousePosition))
                {
                    m_selected = i;
                    m_done = 2;
                }
                l_itemRect.y += l_itemRect.height + 1;
            }
            // A mouse-up that hit no item just closes the list, and no selection is passed back.
            if (m_done == 1)
            {
                m_done = 0;
            }
        }
    }
}
