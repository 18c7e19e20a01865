/*
 * Provides a singleton for category-filtered logging and for debug drawing in a Unity scene.
 * Static Log, Warn and Error calls check a per-category enable table, which the console command
 * "log" can change at runtime. Awake also registers the instance with GlobalSettings, which
 * receives the table as a tagged setting. Print queues on-screen text that OnGUI draws and then
 * clears after each repaint, so text stays visible only while callers keep printing it every
 * frame. DrawDirectionalArrow and DrawBounds emit Debug.DrawLine segments.
 */
using UnityEngine;
using System.Collections.Generic;

[SettingsTarget]
public class AllaNia : Singleton<AllaNia>
{
	class DebugData
	{
		public string m_string;
		public Vector2 m_pos;
		public Color m_color;
	}

	/// <summary>
	/// Text queued by Print since the last repaint; OnGUI draws it and then empties it.
	/// </summary>
	private List<DebugData> m_stringsList = new List<DebugData>();
	public const bool s_enableLogs = true;

	/// <summary>
	/// Switch per category read by Log: a category with no entry here counts as disabled for info
	/// messages, and enable or disable commands cannot add one.
	/// </summary>
	[Setting]
	private static Dictionary<LogLevel, bool> m_logPairs = new Dictionary<LogLevel,bool>() {
			{ LogLevel.Core,					true		},
			{ LogLevel.Editor,					true		},
			{ LogLevel.ThumbnailManager,		false		},
			{ LogLevel.Locale,					true		},
		{ LogLevel.FileWatcher,				false		},
		{ LogLevel.CommandLine,				true		},
		{ LogLevel.Network,					true		},
		{ LogLevel.Serialization,				true		},
		{ LogLevel.InGame,					true		},
	};

	/// <summary>
	/// Builds one line per table entry, such as "Core - enabled", starting with a newline and with
	/// no trailing one. Names come from indexing the enum name array by each key's integer value,
	/// so this relies on LogLevel values running from 0 to count-1.
	/// </summary>
	public string ReportLogLevels()
	{
		string msg = "\n";
		string[] names = System.Enum.GetNames(typeof(LogLevel));
		int n = 0;
		foreach (KeyValuePair<LogLevel, bool> pair in m_logPairs)
		{
			msg += names[(int)pair.Key] + " - " + (pair.Value ? "enabled" : "disabled");
			if (n < m_logPairs.Count - 1)
				msg += "\n";
			n++;
		}
		return msg;
	}

	/// <summary>
	/// Space-separated category names, returned as the parameter hint when the console queries the
	/// enable or disable command. It uses the same indexing rule as ReportLogLevels.
	/// </summary>
	public string ListLogLevels()
	{
		string msg = string.Empty;
		string[] names = System.Enum.GetNames(typeof(LogLevel));
		int n = 0;
		foreach (KeyValuePair<LogLevel, bool> pair in m_logPairs)
		{
			msg += names[(int)pair.Key];
			if (n < m_logPairs.Count - 1)
				msg += " ";
			n++;
		}
		return msg;
	}

	/// <summary>
	/// Compares the text with each enum name exactly, case included. It returns false when no name
	/// matches or when the matching value has no table entry, so it only changes existing entries.
	/// </summary>
	bool EnableLogLevel(string level, bool toggle)
	{
		System.Array s = System.Enum.GetValues(typeof(LogLevel));
		foreach (LogLevel x in s)
		{
			if (System.Enum.GetName(typeof(LogLevel), x) == level && m_logPairs.ContainsKey(x))
			{
				m_logPairs[x] = toggle;
				return true;
			}
		}
		
		return false;
	}

	string Command_LogStatus(params string[] args)
	{
		return ReportLogLevels(); 
	}

	/// <summary>
	/// Serves both enable and disable. It expects args[1] to hold the sub-command and args[2] the
	/// category name. Any word other than "enable" leaves toggle false, so it disables the
	/// category.
	/// </summary>
	string Command_ToggleLog(params string[] args) 
	{
		if (args[0] == ConsoleCommand.QueryParameters) 
			return ListLogLevels();
		
		bool toggle = false; 
		if (args[1] == "enable")
			toggle = true;
		else if (args[1] == "disable")
			toggle = false;

		if (!EnableLogLevel(args[2], toggle)) 
			return "Log level not found";

		return "Log level " + args[2] + (toggle ? " enabled" : " disabled");
	}

	void Awake()
	{
		// Enable and disable share Command_ToggleLog, which tells them apart by args[1]. Each
		// takes one user parameter naming the category.
		Console.RegisterCommand(new ConsoleCommand(
			// command name
			"log",
			// syntax
			"enable | disable",
			new ConsoleCommand[] {
				new ConsoleCommand("enable", new CommandDelegate(Command_ToggleLog), "Enable a log level", new ConsoleCommand[]{ ConsoleCommand.UserParameter } ),
				new ConsoleCommand("disable", new CommandDelegate(Command_ToggleLog), "Disable a log level", new ConsoleCommand[]{ ConsoleCommand.UserParameter } ),  
				new ConsoleCommand("list", new CommandDelegate(Command_LogStatus), "List log levels")
			}
		));

		GlobalSettings.Register(this, SettingFlags.TagBased);
	}

	/// <summary>
	/// Static entry that queues text at GUI position x, y. It goes through the singleton instance,
	/// so one must exist before it is called.
	/// </summary>
	public static void Print(float x, float y, string str, Color col)
	{
		DebugData dd = new DebugData();
		dd.m_color = col;
		dd.m_string = str;
		dd.m_pos = new Vector2(x, y);
		Singleton<AllaNia>.instance.AddString(dd);
	}

	void AddString(DebugData dd)
	{
		m_stringsList.Add(dd);
	}

	/// <summary>
	/// Draws each queued string in its own color, in a rectangle sized to its text by the Label
	/// style. OnGUI runs for several events per frame, so the list is cleared only after the
	/// Repaint event; clearing it sooner would drop text before it is painted.
	/// </summary>
	void OnGUI()
	{
		foreach (DebugData dd in m_stringsList)
		{
			GUI.color = dd.m_color;
			var size = GUI.skin.GetStyle("Label").CalcSize(new GUIContent(dd.m_string));
			GUI.Label(new Rect(dd.m_pos.x, dd.m_pos.y, size.x, size.y), dd.m_string);
		}

		if (Event.current.type == EventType.Repaint)
		{
			m_stringsList.Clear();
		}
	}

	public static void Warn(LogLevel ll, string msg)
	{
		Log(ll, msg, null, ErrorLevel.Warning);
	}

	public static void Error(LogLevel ll, string msg)
	{
		Log(ll, msg, null, ErrorLevel.Error);
	}

	public static void Log(LogLevel ll, string msg)
	{
		Log(ll, msg, null, ErrorLevel.Info);
	}

	public static void Log(LogLevel ll, string msg, Object obj)
	{
		Log(ll, msg, obj, ErrorLevel.Info);
	}

	public static void Log(LogLevel ll, string msg, ErrorLevel el)
	{
		Log(ll, msg, null, el);
	}

	/// <summary>
	/// Warnings and errors are written whenever the table has at least one entry, because the
	/// condition accepts them on the first pair. Info messages need their own category present and
	/// enabled. The category is appended in brackets, e.g. "Saved  [Core]". An ErrorLevel other
	/// than Error, Warning or Info prints nothing.
	/// </summary>
	public static void Log(LogLevel ll, string msg, Object obj, ErrorLevel el)
	{
		bool validType = false;
		foreach (KeyValuePair<LogLevel, bool> pair in m_logPairs)
			if ((pair.Value && ll == pair.Key) || ((el == ErrorLevel.Warning) || (el == ErrorLevel.Error)))
			{
				validType = true;
				break;
			}
		if (validType)
		{
			if (el == ErrorLevel.Error)
				Debug.LogError(msg + "  [" + ll.ToString() + "]", obj);
			else if (el == ErrorLevel.Warning)
				Debug.LogWarning(msg + "  [" + ll.ToString() + "]", obj);
			else if (el == ErrorLevel.Info)
				Debug.Log(msg + "  [" + ll.ToString() + "]", obj);
		}
	}

	/// <summary>
	/// In XY mode the direction is flattened to z = 0, and the two head lines run back along the
	/// direction plus and minus its perpendicular. For example, start (0,0,0), end (1,0,0) and size
	/// 0.5 give head lines from (1,0,0) to (0.5,0.5,0) and (0.5,-0.5,0). Otherwise rot turns +X to
	/// point back toward start, and four lines fan out to the corners of a rotated square.
	/// </summary>
	public static void DrawDirectionalArrow(Vector3 start, Vector3 end, float arrowSize, Color color, bool renderAtMidPoint, bool drawInXYplane)
	{
		Vector3 renderPos = renderAtMidPoint? (start + end)*0.5f: end;
		Quaternion rot = Quaternion.FromToRotation(Vector3.right, start-end);
		Debug.DrawLine(start, end, color);
		if (drawInXYplane)	
		{
			Vector3 xyPlaneDirectionVector = end - start;
			xyPlaneDirectionVector.z = 0;
			// When start and end differ only in z, the flattened vector is zero and Normalize
			// leaves it zero, so the XY head collapses onto renderPos.
			xyPlaneDirectionVector.Normalize();
			Vector3 xyPlaneOrthogonalToPlaneDirectionVector = new Vector3(xyPlaneDirectionVector.y, -xyPlaneDirectionVector.x, 0);
			
			Debug.DrawLine(renderPos, renderPos - (xyPlaneDirectionVector + xyPlaneOrthogonalToPlaneDirectionVector )*arrowSize, color);
			Debug.DrawLine(renderPos, renderPos - (xyPlaneDirectionVector - xyPlaneOrthogonalToPlaneDirectionVector )*arrowSize, color);
		}
		else //Render in all 
		{
			Debug.DrawLine(renderPos, renderPos + rot * new Vector3(arrowSize, arrowSize, arrowSize), color);
			Debug.DrawLine(renderPos, renderPos + rot * new Vector3(arrowSize, arrowSize, -arrowSize), color);
			Debug.DrawLine(renderPos, renderPos + rot * new Vector3(arrowSize, -arrowSize, arrowSize), color);
			Debug.DrawLine(renderPos, renderPos + rot * new Vector3(arrowSize, -arrowSize, -arrowSize), color);
		}
	}

	/// <summary>
	/// Draws the box's 12 edges from min and max. For each of the four (a, b) picks, it draws one
	/// edge along z at x = a, y = b, one along x at y = a, z = b, and one along y at z = a, x = b.
	/// </summary>
	public static void DrawBounds(Bounds bounds, Color col)
	{
		Vector3[] allPoints = new Vector3[2];
		allPoints[0] = bounds.min;
		allPoints[1] = bounds.max;

		Vector3 start = new Vector3(), end = new Vector3();

		for (int a = 0; a < 2; a++)
		{
			for (int b = 0; b < 2; b++)
			{
				start.x = allPoints[a].x;
				end.x = allPoints[a].x;
				start.y = allPoints[b].y;
				end.y = allPoints[b].y;
				start.z = allPoints[0].z;
				end.z = allPoints[1].z;
				Debug.DrawLine(start, end, col);
				start.y = allPoints[a].y;
				end.y = allPoints[a].y;
				start.z = allPoints[b].z;
				end.z = allPoints[b].z;
				start.x = allPoints[0].x;
				end.x = allPoints[1].x;
				Debug.DrawLine(start, end, col);
				start.z = allPoints[a].z;
				end.z = allPoints[a].z;
				start.x = allPoints[b].x;
				end.x = allPoints[b].x;
				start.y = allPoints[0].y;
				end.y = allPoints[1].y;
				Debug.DrawLine(start, end, col);
			}
		}
	}
}
