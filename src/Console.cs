/*
 * Keeps an in-game console window. Messages Unity logs, once OnEnable registers the log callback,
 * and command echoes and results are added to m_entries and drawn each OnGUI pass inside a
 * draggable, resizable window that fades with m_show. Typed lines are split on spaces and resolved
 * through m_commandTable, where each ConsoleCommand can hold a tree of sub-parameters. Execute
 * walks that tree down to a delegate, while GetCommandList, GetParameterList, AutoComplete and
 * Filter walk the same tree to build the suggestion line and Tab completion. History, window size
 * and the enable and collapse flags are [Setting] fields handed to GlobalSettings in Awake, and
 * other code adds or removes commands through the static RegisterCommand and UnregisterCommand.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;


[SettingsTarget]
public class Console : SingletonGameObject<Console>
{
    /// <summary>
    /// One captured log line. m_stackTrace is null for command echoes and results, which hides the
    /// +/- toggle. m_showStacktrace is flipped by that toggle and appends the trace below the
    /// message.
    /// </summary>
    public class ConsoleMessage
    {
        public string m_message;
        public string m_stackTrace;
        public LogType m_type;
        public bool m_showStacktrace;

        public ConsoleMessage(string message, string stackTrace, LogType type)
        {
            this.m_message = message;
            this.m_stackTrace = stackTrace;
            this.m_type = type;
            this.m_showStacktrace = false;
        }
    }

    public GUISkin m_guiSkin;
    /// <summary>
    /// Maps a top-level command word to its ConsoleCommand. Each command's m_params array forms the
    /// tree of subcommands and parameter slots that Execute and GetParameterList descend, one word
    /// at a time.
    /// </summary>
    private Dictionary<string, ConsoleCommand> m_commandTable = new Dictionary<string, ConsoleCommand>();
    /// <summary>
    /// Grows until the clear command empties it; the collapse toggle only hides repeats while
    /// drawing.
    /// </summary>
    private List<ConsoleMessage> m_entries = new List<ConsoleMessage>();
    private Vector2 m_scrollPos;
    private bool m_show = false;
    [Setting]
    private int m_maxCommandBuffer = 20;
    [Setting]
    private List<string> m_commandHistory = new List<string>();
    [Setting]
    private Vector2 m_minWindowSize = new Vector2(400f, 100f);
    [Setting]
    private Rect m_windowRect = new Rect(20f, 20f, 740f, 400f);
    /// <summary>
    /// x and y hold the mouse position where a resize drag began; width and height hold the window
    /// size at that moment.
    /// </summary>
    private Rect m_windowResizeStart = new Rect(0f, 0f, 0f, 0f);
    /// <summary>
    /// Starts as transparent black. OnGUI retargets it to opaque or transparent white, so the
    /// window fades in or out from its current colour.
    /// </summary>
    private AnimatableValue<Color> m_guiColor = new AnimatableValue<Color>(new Color(0f, 0f, 0f, 0f), (a, b, t) => Color.Lerp(a, b, t));
    [Setting]
    private bool m_enable = false;
    [Setting]
    private bool m_collapse = false;
    private string m_command = string.Empty;
    private bool m_isResizing;
    /// <summary>
    /// Scroll offset that means the view is at its bottom, measured on every draw. DoLog and
    /// CommandLog compare against it to decide whether to follow new entries.
    /// </summary>
    private float m_maxScrollPos = 0f;
    /// <summary>
    /// Set when the input field should take keyboard focus. OnGUI applies it after drawing the
    /// window and then clears it.
    /// </summary>
    private bool m_refocus = false;
    /// <summary>
    /// m_needCursorToEnd and m_needCopy are requests that stay set until the input field holds
    /// keyboard focus; SetCursorPos or CopyToClipBoard then clears them.
    /// </summary>
    private bool m_needCursorToEnd = false;
    private bool m_needCopy = false;
    private string m_autoSuggestions = string.Empty;
    /// <summary>
    /// Position in m_commandHistory reached with the arrow keys. After Enter it sits at Count, one
    /// past the last entry, so the first Up arrow recalls the newest command.
    /// </summary>
    private int m_currentHistoryIndex = 0;
    private int m_previousFocus = 0;
    public bool m_registerInEditor;
    /// <summary>
    /// GetCommandList keeps empty entries when splitting, so a trailing space produces an empty
    /// last word, which is how completion asks for the next level.
    /// </summary>
    static string[] s_separators = new string[] { " " };

    private void Awake()
    {
        // The console starts visible when Utilities.HasArgument reports -console.
        m_show = Utilities.HasArgument("-console");
        RegisterCommandCallback(new ConsoleCommand("help", Command_Help, "Invoke help"));
        RegisterCommandCallback(new ConsoleCommand("exit", Command_Exit, "Terminates the application"));
        RegisterCommandCallback(new ConsoleCommand("clear", Command_ClearConsole, "Clear the console"));
        RegisterCommandCallback(new ConsoleCommand("close", Command_CloseConsole, "Close the console"));

        GlobalSettings.Register(this, SettingFlags.UseDefaultFormatting | SettingFlags.UseWritableFormatting);
        m_guiColor.speed = 0.5f;
    }

    private void OnEnable()
    {
        // Unity's log reaches the console in a player build, or in the editor only when
        // m_registerInEditor is set.
        if ((Application.isEditor == false) || (m_registerInEditor == true))
        {
            Application.RegisterLogCallback(this.DoLog);
        }
    }

    private void OnDisable()
    {
        // Clears the log callback whether or not OnEnable registered it.
        Application.RegisterLogCallback(null);
    }

    private void OnGUI()
    {
        // While hidden the window is not drawn, so shift+Escape is caught here to open it, where
        // the m_enable setting allows it; once shown, the window's own check closes it. The window
        // fades in and out with m_show.
        Event currentEvent = Event.current;
        if (m_enable && !m_show && currentEvent.keyCode == KeyCode.Escape && currentEvent.shift && currentEvent.type == EventType.KeyUp)
        {
            m_show = true;
            m_refocus = true;
            currentEvent.Use();
        }
        m_guiColor.target = m_show ? Color.white : new Color(1f, 1f, 1f, 0f);
        // Advancing the fade only on Repaint moves it once per frame instead of once per GUI
        // event.
        if (currentEvent.type == EventType.Repaint)
            m_guiColor.Update();
        // Once the window is hidden and fully faded out, nothing is drawn, so the window also
        // stops taking input.
        if (!m_show && m_guiColor.isFinished)
            return;
        GUI.skin = m_guiSkin;
        GUI.color = m_guiColor;
        // Window id 100 is the value ConsoleWindow checks before drawing anything.
        m_windowRect = GUI.Window(100, m_windowRect, ConsoleWindow, "Console");
        if (m_refocus)
        {
            GUI.FocusControl("CONSOLE_INPUT");
            m_refocus = false;
        }
    }

    /// <summary>
    /// Joins list[start] up to list[end - 1] with spaces, and also adds a space after the last
    /// joined word whenever more elements remain. For example, ["give","sw","x"] with start 0 and
    /// end 2 gives "give sw ", which AutoComplete uses as the prefix in front of the completed last
    /// word.
    /// </summary>
    static private string BuildStringFromArray(string[] list, int start, int end)
    {
        string result = string.Empty;

        for (int i = start; (i < end) && (i < list.Length); i++)
        {
            result += list[i];
            if (((i < end) && (i < (list.Length - 1))))
                result += " ";
        }

        return result;
    }

    /// <summary>
    /// Plain space join; an empty array gives "". Used for the suggestion text.
    /// </summary>
    static private string BuildStringFromArray(string[] list)
    {
        string result = string.Empty;

        for (int i = 0; i < list.Length; i++)
        {
            result += list[i];

            if (i < (list.Length - 1))
                result += " ";
        }

        return result;
    }

    /// <summary>
    /// Returns the longest prefix shared by every string. For ["close","clear"] the first two
    /// columns agree and the third differs, giving "cl". A string that runs out also stops the
    /// scan, and an empty array gives "".
    /// </summary>
    static public string Filter(string[] source)
    {
        if (source.Length == 0)
            return string.Empty;

        int maxLength = 0;

        foreach (string str in source)
        {
            if (str.Length > maxLength)
                maxLength = str.Length;
        }

        string result = string.Empty;

        for (int i = 0; i < maxLength; i++)
        {
            bool firstTime = true;
            bool isMatching = true;
            char tempChar = ' ';

            foreach (string str in source)
            {
                if (i < str.Length)
                {
                    if (firstTime)
                    {
                        tempChar = str[i];
                        firstTime = false;
                    }

                    if (tempChar != str[i])
                        isMatching = false;
                }
                else
                {
                    isMatching = false;
                }
            }

            if (isMatching == true)
            {
                result += tempChar;
            }
            else
            {
                return result;
            }
        }

        return result;
    }

    /// <summary>
    /// Completes only the last space-separated word of cmd against cmdList, and returns all
    /// matching candidates, sorted and joined by spaces, as the suggestion text. With candidates
    /// close, clear and help, "cl" yields "clear close" and stays "cl", while "cle" becomes
    /// "clear".
    /// </summary>
    private string AutoComplete(ref string cmd, string[] cmdList)
    {
        if (cmdList == null) return string.Empty;

        string[] cmdLine = cmd.Split(s_separators, StringSplitOptions.None);

        // With a single word, the whole of cmd is the word, so the text kept in front of it is
        // empty.
        string userCommand = cmdLine.Length > 1 ? cmdLine[cmdLine.Length - 1] : cmd;

        if (cmdList.Length > 0)
        {
            var possibility = from command in cmdList
                              where command.StartsWith(userCommand)
                              orderby command ascending
                              select command;

            string[] possibilityList = possibility.ToArray();
            string result = BuildStringFromArray(possibilityList);

            if (possibilityList.Length > 0)
            {
                // cmd is rewritten only when the first sorted candidate is not already exactly the
                // typed word.
                if (userCommand != possibilityList[0])
                {
                    string temp = BuildStringFromArray(cmdLine, 0, cmdLine.Length - 1);
                    temp += Filter(possibilityList);
                    cmd = temp;
                }
            }

            return result;
        }
        else
        {
            return BuildStringFromArray(cmdList);
        }
    }

    private void ConsoleWindow(int windowID)
    {
        // A negative capacity would keep the trim loop below removing from an empty list, so it is
        // clamped first.
        m_maxCommandBuffer = Mathf.Max(m_maxCommandBuffer, 0);

        if (windowID == 100)
        {
            Event currentEvent = Event.current;

            // check if shift + escape is pressed
            if (currentEvent.keyCode == KeyCode.Escape && currentEvent.shift == true && currentEvent.type == EventType.KeyUp)
            {
                // While the window is shown, shift+Escape releases window focus and toggles
                // m_show, which makes OnGUI fade the window out.
                GUI.UnfocusWindow();
                m_show = !m_show;
            }


            // Arrow keys step through history only when the input field is focused and history is
            // non-empty. Both directions wrap: with 3 entries, Up from index 0 lands on 2 and Down
            // from 2 lands on 0.
            if (GUI.GetNameOfFocusedControl() == "CONSOLE_INPUT" && currentEvent.type == EventType.KeyUp && m_commandHistory.Count > 0)
            {
                if (currentEvent.keyCode == KeyCode.UpArrow)
                {
                    m_currentHistoryIndex--;
                    if (m_currentHistoryIndex < 0) m_currentHistoryIndex = m_commandHistory.Count - 1;
                    m_command = m_commandHistory[m_currentHistoryIndex];
                    currentEvent.Use();
                    m_needCursorToEnd = true;
                }
                else if (currentEvent.keyCode == KeyCode.DownArrow)
                {
                    m_currentHistoryIndex++;
                    if (m_currentHistoryIndex >= m_commandHistory.Count) m_currentHistoryIndex = 0;
                    m_command = m_commandHistory[m_currentHistoryIndex];
                    currentEvent.Use();
                    m_needCursorToEnd = true;
                }
            }

            // Suggestions are recomputed once per repaint on a copy of the command, so the typed
            // text only changes on Tab. A change in the suggestion text sets m_refocus.
            if (currentEvent.type == EventType.Repaint)
            {
                int idx = 0;
                string command = m_command;
                string[] cmdTemp = GetCommandList(m_command, out idx);
                string _temp = m_autoSuggestions;
                m_autoSuggestions = AutoComplete(ref command, cmdTemp);

                if (_temp != m_autoSuggestions)
                    m_refocus = true;

                if (m_autoSuggestions == null && _temp != null || _temp == null && m_autoSuggestions != null)
                    m_needCursorToEnd = true;
            }

            // Inner width of the window, used to size each message row and the input field.
            float listAreaWidth = m_windowRect.width - GUI.skin.window.border.left - GUI.skin.window.border.right;

            // A right-click anywhere in the window requests a copy of the input field's selection,
            // performed once the text field is drawn below.
            if (currentEvent.type == EventType.MouseDown && currentEvent.button == 1)
            {
                m_needCopy = true;
                currentEvent.Use();
            }

            m_scrollPos = GUILayout.BeginScrollView(m_scrollPos);
            GUILayout.BeginVertical();

            for (int i = 0; i < m_entries.Count; i++)
            {
                ConsoleMessage message = m_entries[i];

                // Each message is compared with the entry before it in m_entries, whether that
                // entry was skipped or not, so a run of identical messages shows only its first.
                if (m_collapse && i > 0)
                {
                    if (message.m_message == m_entries[i - 1].m_message)
                    {
                        continue;
                    }
                }

                // text color
                switch (message.m_type)
                {
                    case LogType.Exception:
                    case LogType.Error:
                        GUI.contentColor = new Color(1f, 0f, 0f, 0.6f);
                        break;
                    case LogType.Warning:
                        GUI.contentColor = new Color(1f, 1f, 0f, 0.6f);
                        break;
                    case LogType.Log:
                        GUI.contentColor = new Color(1f, 1f, 1f, 0.6f);
                        break;
                    // Command echoes and results use LogType -1 and land here in green, as does
                    // any type not listed above.
                    default:
                        GUI.contentColor = new Color(0f, 1f, 0f, 0.6f);
                        break;
                }

                GUILayout.BeginHorizontal();
                if (message.m_stackTrace != null)
                {
                    message.m_showStacktrace = GUILayout.Toggle(message.m_showStacktrace, (message.m_showStacktrace == true) ? " -" : "+", GUI.skin.label);
                }

                // The toggle's width, taken from the last layout rect, is subtracted from the
                // message width so rows with and without a toggle fit the same window.
                float width = (message.m_stackTrace != null) ? GUILayoutUtility.GetLastRect().width : 0;

                string temp = message.m_message;
                if (message.m_stackTrace != null && message.m_showStacktrace == true)
                {
                    temp += ("\n" + message.m_stackTrace);
                }

                // The returned text is discarded, so edits made in this area are not kept.
                GUILayout.TextArea(temp, GUI.skin.label, GUILayout.Width(listAreaWidth - GUI.skin.toggle.border.right - GUI.skin.toggle.border.left - width - GUI.skin.verticalScrollbar.fixedWidth - GUI.skin.verticalScrollbar.margin.left - GUI.skin.verticalScrollbar.margin.right), GUILayout.ExpandWidth(false));

                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            // Height of all entries inside the scroll view.
            m_maxScrollPos = GUILayoutUtility.GetLastRect().height;

            GUILayout.EndScrollView();

            // Subtracting the scroll view's visible height leaves the offset at which the view
            // sits at its bottom, clamped to zero when everything fits.
            m_maxScrollPos = Mathf.Max(m_maxScrollPos - GUILayoutUtility.GetLastRect().height + GUI.skin.textArea.border.top + GUI.skin.textArea.border.bottom, 0.0f);
            GUI.contentColor = new Color(1f, 1f, 1f, 0.6f);

            GUILayout.BeginVertical();
                GUI.SetNextControlName("CONSOLE_SUGGESTIONS");
                // Disabling the GUI around the suggestion area makes it display-only.
                GUI.enabled = false;
                GUILayout.TextArea(m_autoSuggestions);
                GUI.enabled = true;

                GUILayout.BeginHorizontal();
                    // The id reserved just before the text field lets CopyToClipBoard and
                    // SetCursorPos treat a keyboard focus id at or above it as the input field.
                    int id = GUIUtility.GetControlID(FocusType.Keyboard);
                    GUI.SetNextControlName("CONSOLE_INPUT");
                    Vector2 collapseSize = GUI.skin.toggle.CalcSize(GUIResources.console_Collapse);
                    // The width leaves room for the collapse toggle on the same row.
                    m_command = GUILayout.TextField(m_command, GUILayout.Width(listAreaWidth - collapseSize.x - GUI.skin.toggle.border.right - GUI.skin.toggle.border.left), GUILayout.ExpandWidth(false));
                    if (m_needCopy == true)
                    {
                        CopyToClipBoard(id);
                    }
                    if (m_needCursorToEnd == true)
                    {
                        SetCursorPos(id, m_command.Length);
                    }
                    GUI.SetNextControlName("CONSOLE_COLLAPSE");
                    m_collapse = GUILayout.Toggle(m_collapse, GUIResources.console_Collapse, GUILayout.ExpandWidth(false));
                GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            if (GUI.GetNameOfFocusedControl() == "CONSOLE_INPUT" && currentEvent.type == EventType.KeyUp)
            {
                // Enter appends the line to history, trims the oldest entries down to
                // m_maxCommandBuffer and keeps the index one past the end. With capacity 20, the
                // 21st command gives Count 21 and index 21, and one removal leaves 20 and 20.
                if (currentEvent.character == '\n' && m_command.Length > 0)
                {
                    m_commandHistory.Add(m_command);
                    m_currentHistoryIndex = m_commandHistory.Count;
                    while (m_commandHistory.Count > m_maxCommandBuffer)
                    {
                        m_commandHistory.RemoveAt(0);
                        m_currentHistoryIndex--;
                    }
                    Execute(m_command);
                    m_command = string.Empty;
                    m_refocus = true;
                }

                // Tab completes the last word in place. It then appends a space when
                // ExpectMoreParameters reports further parameters and the text does not already
                // end in one, so the suggestions move on to the next level.
                if (currentEvent.character == '\t')
                {
                    int idx = 0;
                    // idx records how deep the text resolved before completion, for
                    // ExpectMoreParameters to compare against.
                    string[] cmdTemp = GetCommandList(m_command, out idx);
                    string result = AutoComplete(ref m_command, cmdTemp);
                    if (ExpectMoreParameters(m_command, result, idx) && m_command.Length > 0 && m_command[m_command.Length - 1] != ' ') m_command += ' ';

                    m_refocus = true;
                    m_needCursorToEnd = true;
                }
            }

            Utilities.ShowToolTips();

            // Only a strip as tall as the window skin's top padding drags the window.
            GUI.DragWindow(new Rect(0f, 0f, m_windowRect.width, GUI.skin.window.padding.top));

            m_windowRect = ResizeWindow(m_windowRect, ref m_isResizing, ref m_windowResizeStart, m_minWindowSize);
            // Marks every event reaching the window as used, so GUI code run afterwards sees it as
            // consumed.
            Event.current.Use();
        }
    }

    /// <summary>
    /// Dragging the window's bottom-right corner (16 pixels square) resizes it, never below
    /// minSize; resizeStart keeps the mouse position and size where the drag began.
    /// </summary>
    private static Rect ResizeWindow(Rect window, ref bool isResizing, ref Rect resizeStart, Vector2 minSize)
    {
        Event e = Event.current;
        // Mouse positions here are in the window's own coordinates, so the corner test compares
        // them with the width and height.
        if (e.type == EventType.MouseDown && e.mousePosition.x >= window.width - 16f && e.mousePosition.y >= window.height - 16f)
        {
            isResizing = true;
            resizeStart = new Rect(e.mousePosition.x, e.mousePosition.y, window.width, window.height);
        }
        else if (e.type == EventType.MouseUp)
            isResizing = false;
        else if (isResizing)
        {
            // Example: a 740 by 400 window, with the drag begun at (730, 390) and moved to (780,
            // 420), becomes 790 by 430; minSize stops it shrinking further.
            window.width = Mathf.Max(minSize.x, resizeStart.width + e.mousePosition.x - resizeStart.x);
            window.height = Mathf.Max(minSize.y, resizeStart.height + e.mousePosition.y - resizeStart.y);
        }
        return window;
    }

    private void CopyToClipBoard(int id)
    {
        // Acts only when keyboard focus is on the input field or a later control; until then
        // m_needCopy stays set and the copy is retried on the next pass.
        if ((GUIUtility.keyboardControl >= id) && id != -1)
        {

            m_needCopy = false;
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor != null)
            {
                editor.Copy();
            }
        }
    }

    private void SetCursorPos(int id, int position)
    {
        // Setting both the caret and the selection anchor to position leaves the cursor there with
        // no selection.
        if ((GUIUtility.keyboardControl >= id) && id != -1)
        {

            m_needCursorToEnd = false;
            TextEditor editor = (TextEditor)GUIUtility.GetStateObject(typeof(TextEditor), GUIUtility.keyboardControl);
            if (editor != null)
            {
                editor.pos = position;
                editor.selectPos = position;
            }
        }
    }

    private void ClearConsole()
    {
        m_entries.Clear();
    }

    private void DoLog(string message, string stackTrace, LogType type)
    {
        ConsoleMessage msg = new ConsoleMessage(message, stackTrace, type);
        m_entries.Add(msg);
        // New entries are followed only if the view was exactly at its bottom. The oversized
        // offset is clamped by the scroll view to the new end, while a reader who has scrolled up
        // stays in place.
        if (m_scrollPos.y == m_maxScrollPos)
        {
            m_scrollPos.y = 100000.0f;
        }

        if (GUI.GetNameOfFocusedControl() == "CONSOLE_INPUT")
        {
            m_refocus = true;
        }
    }

    private void CommandLog(string message)
    {
        // -1 is not a LogType member, so the entry is drawn in the default green and, having no
        // stack trace, without a toggle.
        ConsoleMessage msg = new ConsoleMessage(message, null, (LogType)(-1));
        m_entries.Add(msg);
        if (m_scrollPos.y == m_maxScrollPos)
        {
            m_scrollPos.y = 100000.0f;
        }

        if (GUI.GetNameOfFocusedControl() == "CONSOLE_INPUT")
        {
            m_refocus = true;
        }
    }

    /// <summary>
    /// Descends cc's parameter tree along args from word idx. It returns the candidate names at the
    /// level where the last word is still partial, or null when nothing there matches or the node
    /// has no parameters; idx and cc are left at the deepest level reached.
    /// </summary>
    private string[] GetParameterList(string[] args, ref int idx, ref ConsoleCommand cc)
    {

        if (cc.m_params != null && cc != ConsoleCommand.UserParameter)
        {
            string[] autocomplete = new string[cc.m_params.Length];
            // When the first slot is the UserParameter marker, the command's own delegate is asked
            // for values, with args prefixed by ConsoleCommand.QueryParameters and idx as text.
            // Its space-separated reply becomes a new node with one child per value, each carrying
            // the marker's own children.
            if (cc.m_params[0] == ConsoleCommand.UserParameter && cc.m_delegate != null)
            {
                string[] _args = new string[args.Length + 2];
                _args[0] = ConsoleCommand.QueryParameters;
                _args[1] = idx.ToString();
                args.CopyTo(_args, 2);
                string temp = cc.m_delegate(_args);
                if (temp != null)
                {
                    autocomplete = temp.Split(s_separators, StringSplitOptions.None);
                    ConsoleCommand[] userParams = new ConsoleCommand[autocomplete.Length];
                    for (int i = 0; i < autocomplete.Length; i++)
                    {
                        userParams[i] = new ConsoleCommand(autocomplete[i], cc.m_delegate, cc.m_usage, cc.m_params[0].m_params);
                    }
                    cc = new ConsoleCommand(cc.m_name, cc.m_delegate, cc.m_usage, userParams);
                }
            }

            // flag marks an exact match of word idx, and flag2 marks a longer name that the last
            // word only begins. A later partial match cancels an earlier exact one and the
            // reverse: with children in the order add, addall and last word "add", the list is
            // returned instead of descending.
            bool flag = false;
            bool flag2 = false;

            int k = 0;
            foreach (ConsoleCommand _cc in cc.m_params)
            {
                autocomplete[k] = _cc.m_name;
                k++;
                if (idx < args.Length && _cc.m_name == args[idx])
                {
                    flag = true;
                    cc = _cc;
                }

                // An empty last word, left by a trailing space, matches every non-empty child name
                // by prefix, which is how "cmd " lists all of cmd's first-level parameters.
                if (idx == (args.Length - 1) && _cc.m_name.StartsWith(args[idx]) && _cc.m_name != args[idx])
                {
                    flag = false;
                    flag2 = true;
                }
            }

            if (flag == true)
            {
                idx = idx + 1;
                return GetParameterList(args, ref idx, ref cc);
            }
            else if (flag2 == true)
            {
                return autocomplete;
            }
        }
        return null;
    }

    /// <summary>
    /// Reports whether cmd followed by a space would have parameter candidates. It returns false
    /// when completion left the depth equal to compareDepth and still produced suggestions, as when
    /// Filter cannot settle "sw" between sword and swift.
    /// </summary>
    bool ExpectMoreParameters(string cmd, string lastCompletion, int compareDepth)
    {
        int idx;
        GetCommandList(cmd, out idx);
        int idx2;
        string[] newCommand = GetCommandList(cmd + " ", out idx2);
        if (newCommand != null)
        {
            if (idx == compareDepth && lastCompletion != string.Empty)
                return false;
            else
                return true;
        }

        return false;
    }

    /// <summary>
    /// A known first word sets idx to 1 and hands over to GetParameterList. Otherwise idx is 0, and
    /// every command name is returned if any name begins with the word, leaving AutoComplete to
    /// narrow them; if none does, the result is null. An empty line matches every name.
    /// </summary>
    private string[] GetCommandList(string cmd, out int idx)
    {
        string[] args = cmd.Split(s_separators, StringSplitOptions.None);
        if (args.Length > 0)
        {
            ConsoleCommand cc;
            if (m_commandTable.TryGetValue(args[0], out cc))
            {
                idx = 1;
                return GetParameterList(args, ref idx, ref cc);
            }
            else
            {
                idx = 0;
                // autocomplete
                foreach (KeyValuePair<string, ConsoleCommand> entry in m_commandTable)
                {
                    if (entry.Value.m_name.StartsWith(args[0]))
                    {
                        return m_commandTable.Keys.ToArray();
                    }
                }
                return null;
            }
        }
        else
        {
            idx = -1;
            return null;
        }
    }

    /// <summary>
    /// Walks cc's parameter tree from word idx to the node whose delegate handles the line, logging
    /// a usage message when the word count doesn't fit.
    /// </summary>
    private string Execute(string[] args, int idx, ref ConsoleCommand cc)
    {
        if (cc.m_params != null)
        {
            bool next = false;
            foreach (ConsoleCommand _cc in cc.m_params)
            {
                // The first child whose name equals word idx, or the UserParameter marker, which
                // accepts any word, is taken and the walk recurses. A marker match becomes a node
                // with the parent's delegate and usage and the marker's children.
                if ((idx < args.Length) && (_cc.m_name == args[idx] || _cc == ConsoleCommand.UserParameter))
                {
                    if (_cc == ConsoleCommand.UserParameter)
                    {
                        cc = new ConsoleCommand(_cc.m_name, cc.m_delegate, cc.m_usage, _cc.m_params);
                    }
                    else
                    {
                        cc = _cc;
                    }
                    return Execute(args, idx + 1, ref cc);
                }
                next = true;
            }
            // When children exist but none matched, idx still advances by one. With no word left
            // this makes idx exceed the length and reports missing arguments, and an unmatched
            // last word counts as consumed.
            if (next == true)
            {
                idx++;
            }
        }

        if (cc.m_delegate != null)
        {
            // The delegate runs only when every word was consumed, and it receives the whole
            // array, command word included.
            if (idx == args.Length)
            {
                return cc.m_delegate(args);
            }
            else if (idx < args.Length)
            {
                CommandLog("<< Too many arguments\nUsage: " + cc.m_usage);
            }
            else if (idx > args.Length)
            {
                CommandLog("<< Missing arguments\nUsage: " + cc.m_usage);
            }
        }
        else
        {
            CommandLog("<< Missing arguments (no applicable delegate for this command)\nUsage: " + cc.m_usage);
        }

        return null;
    }

    private void Execute(string cmd)
    {
        CommandLog(">> " + cmd);
        // Splitting here drops empty entries, so repeated spaces do not count as arguments, unlike
        // the completion path.
        string[] args = cmd.Split(s_separators, StringSplitOptions.RemoveEmptyEntries);
        ConsoleCommand cc;
        if ((args.Length > 0) && m_commandTable.TryGetValue(args[0], out cc))
        {
            string result = Execute(args, 1, ref cc);
            if (result != null)
            {
                CommandLog("<< " + result);
            }
        }
        else
        {
            DoLog("<< " + Locale.Get("ID_CON_UNRECOGNIZED_CMD"), null, LogType.Error);
        }
    }

    /// <summary>
    /// Registering a name twice merges the two when both have parameter arrays: the usage gains " |
    /// " plus the new usage, and the new parameters follow the old ones. Any other duplicate is
    /// rejected with an error log.
    /// </summary>
    private void RegisterCommandCallback(ConsoleCommand command)
    {
        ConsoleCommand oldCommand;
        if (m_commandTable.TryGetValue(command.m_name, out oldCommand))
        {
            if ((command.m_params != null) && (oldCommand.m_params != null))
            {
                // add subcommand
                oldCommand.m_usage += " | " + command.m_usage;
                ConsoleCommand[] oldCommands = new ConsoleCommand[oldCommand.m_params.Length + command.m_params.Length];
                oldCommand.m_params.CopyTo(oldCommands, 0);
                command.m_params.CopyTo(oldCommands, oldCommand.m_params.Length);
                oldCommand.m_params = oldCommands;
            }
            else
            {
                AllaNia.Error(LogLevel.Core, "Command " + command.m_name + " is already registered");
            }

        }
        else
        {
            m_commandTable.Add(command.m_name, command);
        }
    }

    private void UnregisterCommandCallback(string cmd)
    {
        if (m_commandTable.ContainsKey(cmd))
        {
            m_commandTable.Remove(cmd);
        }
    }

    /// <summary>
    /// Static entry points for other code, routed to the singleton instance.
    /// </summary>
    public static void RegisterCommand(ConsoleCommand command)
    {
        Console.instance.RegisterCommandCallback(command);
    }

    public static void UnregisterCommand(string cmd)
    {
        Console.instance.UnregisterCommandCallback(cmd);
    }

    private string Command_Help(params string[] args)
    {
        string r = Locale.Get("ID_CON_REGISTERED_CMD") + ":";
        // Names appear in the dictionary's enumeration order.
        foreach (string cmd in m_commandTable.Keys)
        {
            r = r + " " + cmd;
        }

        return r;
    }

    private string Command_ClearConsole(params string[] args)
    {
        ClearConsole();
        return null;
    }

    private string Command_CloseConsole(params string[] args)
    {
        m_show = false;
        return null;
    }

    private string Command_Exit(params string[] args)
    {
        // Quit is only requested here; the returned text is still logged by Execute as a "<<"
        // result line.
        Application.Quit();

        return Locale.Get("ID_CON_TERMINATION_CMD");
    }
}
