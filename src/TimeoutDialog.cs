/*
 * Each frame, lists every player whose next frame is overdue, with a countdown from 60 seconds.
 * Once no player is waiting, it notifies its receiver and destroys itself.
 */
using UnityEngine;

public class TimeoutDialog : DialogWindow
{
    public UILabel m_textLabel;
    private GameState m_gameState;

    private void Start()
    {
        // Get the game object
        m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
    }

    private void Update()
    {
        string text = Locale.Get("GUI_TIMEOUT_TEXT") + "\n";
        string row = "\n[FF0000]" + Locale.Get("GUI_TIMEOUT_ROW") + "[-]";
        System.DateTime now = System.DateTime.Now;

        int numPlayers = 0;
        // Check which players have not got a frame for some time.
        for (int i = 0; i < m_gameState.m_players.Length; i++)
        {
            // Kicked or disconnected players are left out even while still flagged as waiting.
            if (!m_gameState.m_players[i].m_waitingForFrame
                || m_gameState.m_players[i].m_kicked
                || m_gameState.m_players[i].m_disconnected)
                continue;

            double delta = (now - m_gameState.m_players[i].m_lastReceivedFrame).TotalSeconds;
            // Seconds left are whole and never negative: 45.7 s since the last frame shows 15, and
            // 75 s shows 0.
            int secon = Mathf.Max(0, 60 - (int)delta);
            // The row string serves as the format, with the player's name and the seconds as its
            // arguments.
            text += string.Format(row, m_gameState.m_players[i].m_playerData.m_name, secon);
            numPlayers++;
        }

        m_textLabel.text = text;

        // All required frames received, close the dialog
        if (numPlayers == 0)
        {
            if (m_receiver != null)
            {
                m_receiver.SendMessage("OnTimeoutDialogClosed", SendMessageOptions.DontRequireReceiver);
            }
            GameObject.Destroy(gameObject);
        }
    }
}
