/*
 * Keeps the fields of classes marked with SettingsTargetAttribute in .ini files under
 * Application.persistentDataPath, with one watch entry per short type name. Register reads a
 * class's file once per path through COIniFormatter, binds the object's serializable fields, then
 * copies the stored strings into them. Saving turns field values back into strings in the entry's
 * m_settings. Disk is written only at quit: bound objects are synchronized and saved, every entry
 * is appended to a ".tmp" beside its file, and those files are then finalized through CloudManager
 * or deleted.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.IO;
using System.Reflection;
using ColossalFramework;
using UnityEngine;

public class GlobalSettings : Singleton <GlobalSettings>
{
	/// <summary>
	/// Per-class state: the target file path, the bound instance and its fields (both null while no
	/// instance is bound), and the string map that the formatter fills and InternalSaveSettings
	/// updates.
	/// </summary>
	public class ClassInfo
	{
		public string m_settingsFile;
		public object m_object;
		public List<FieldInfo> m_fields;
		public Dictionary<string, string> m_settings;
	}
	
	/// <summary>
	/// Keyed by Type.Name without the namespace, so two types sharing a short name share one entry.
	/// Entries are added on first load and never removed; unregistering only clears the binding.
	/// </summary>
	private Dictionary <string, ClassInfo> m_watchList = new Dictionary<string, ClassInfo> ();
	/// <summary>
	/// Set of settings file paths already read this session; the value is 1 where the file could
	/// not be read. Each path here with 0 also gets its ".tmp" file finalised on quit.
	/// </summary>
	private Dictionary<string, int> m_settingsFiles = new Dictionary<string, int>();

	public GlobalSettings ()
	{
	}

	void Awake ()
	{		
		Console.RegisterCommand (new ConsoleCommand ("setting", "set <class.name> <value> | get <class.name>", new ConsoleCommand[] { //Command formatting
			new ConsoleCommand ("set", Command_SetSetting, "Sets the setting named \"class.name\" to \"value\" - set <class.name> <value>", new ConsoleCommand[] { ConsoleCommand.UserParameters (2) }), //Set command
			new ConsoleCommand ("get", Command_GetSetting, "Gets the setting named \"class.name\" - get <class.name>", new ConsoleCommand[] { ConsoleCommand.UserParameter }) }) //Get command
		);
	}

	/// <summary>
	/// Builds the space-separated autocompletion list of "Class.field" entries. Separators are only
	/// placed between entries, so {A:[x,y], B:[z]} gives "A.x A.y B.z", also when a class offers
	/// no fields (no object registered: null m_fields).
	/// </summary>
	static string BuildStringFromDictionary (Dictionary<string, GlobalSettings.ClassInfo> dic)
	{
		string r = string.Empty;

		foreach (KeyValuePair <string, GlobalSettings.ClassInfo> pair in dic)
		{
			if (pair.Value.m_fields == null)
				continue;

			foreach (FieldInfo info in pair.Value.m_fields)
			{
				if (r.Length > 0)
					r += " ";
				r += pair.Key + "." + info.Name;
			}
		}

		return r;
	}

	/// <summary>
	/// Writes only the live field, not m_settings, so the new value reaches the file when the
	/// object is next saved: at unregister, at rebinding or at quit. args[3] is converted to the
	/// field's type by ValueConverter.ConvertType, and a conversion error is not caught here.
	/// </summary>
	private string Command_SetSetting (string[] args)
	{
		if (args[0] == ConsoleCommand.QueryParameters) //Command autocompletion
		{
			// During completion args[1] names the position being completed: "2" is the Class.field
			// name and "3" is the value; other positions fall through to null.
			if (args[1] == "2") //First user param
				return BuildStringFromDictionary (m_watchList);

			if (args[1] == "3") //Second user param
				return "value";
		}
		else
		{
			// args[2] must be exactly "Class.field"; any other shape, or an unknown or
			// unregistered class or field, is silently ignored and returns null.
			string[] command = args[2].Split('.');

			GlobalSettings.ClassInfo info;
			if (command.Length == 2 && m_watchList.TryGetValue (command[0], out info) && info.m_fields != null)
			{
				foreach (FieldInfo field in info.m_fields)
				{
					if (field.Name == command[1])
					{
						field.SetValue (info.m_object, ValueConverter.ConvertType (args[3], field.FieldType));
					}
				}
			}
		}

		return null;
	}

	private string Command_GetSetting (string[] args)
	{
		if (args[0] == ConsoleCommand.QueryParameters) //Command autocompletion
		{
			return BuildStringFromDictionary (m_watchList);
		}
		else
		{
			string[] command = args[2].Split('.');

			GlobalSettings.ClassInfo info;
			if (command.Length == 2 && m_watchList.TryGetValue (command[0], out info) && info.m_fields != null)
			{
				foreach (FieldInfo field in info.m_fields)
				{
					if (field.Name == command[1])
					{
						return ValueConverter.Modifier (field.GetValue (info.m_object));
					}
				}
			}
		}

		return null;
	}

	/// <summary>
	/// Only the first SettingsTargetAttribute is used, inherited ones included. A TargetFile of
	/// "Audio" gives persistentDataPath + "/Audio.ini"; a class without the attribute gets false
	/// and an empty path.
	/// </summary>
	private bool CanSerializeSetting <T>(T obj, out string path)
	{
		path = string.Empty;

		// class level settings binding
		Type objType = obj.GetType ();
		object[] attributes = objType.GetCustomAttributes (typeof(SettingsTargetAttribute), true);
		if (attributes.Length > 0)
		{
			SettingsTargetAttribute targetAttrib = (SettingsTargetAttribute)attributes[0];
			path = Application.persistentDataPath + "/" + targetAttrib.TargetFile + ".ini";
			AllaNia.Log (LogLevel.Serialization, "Serializing operation for " + objType + " in " + Path.GetFileName (path));
			return true;
		}

		return false;
	}

	/// <summary>
	/// The watch entry is created before any read, so InternalRegister skips this method for the
	/// class afterwards even when the read fails. The formatter gets the whole watch list as its
	/// target, not only this class's entry.
	/// </summary>
	private void InternalLoadSettingsFile <T>(T obj, SettingFlags flags)
	{
		string path;

		if (CanSerializeSetting(obj, out path))
		{
			ClassInfo cinfo;
			if (!m_watchList.TryGetValue (obj.GetType ().Name, out cinfo))
			{
				cinfo = new ClassInfo ();
				cinfo.m_settingsFile = path;
				m_watchList.Add (obj.GetType ().Name, cinfo);
			}

			// Several classes may share one target file; only the first of them to register reads
			// it.
			if(m_settingsFiles.ContainsKey(path))
				return;

			// Recorded as readable before the read, so a failure below still leaves the path
			// tracked and can flip it to 1.
			m_settingsFiles.Add(path, 0);
			
			try
			{
				CloudStream stream = CloudManager.instance.ReadFile(path, 0);
				if (stream != null)
				{
					try
					{
						COIniFormatter f = new COIniFormatter ();
						f.filename = path;
						f.Target = m_watchList;
						f.Deserialize (stream);
					}
					finally
					{
						// Closed even when Deserialize throws; the exception then goes on to the
						// outer catch.
						stream.Close ();
					}
				}
				else if (File.Exists (path))
				{
					// ReadFile logs a failed read and answers null, as for a missing file.
					m_settingsFiles[path] = 1;
				}
			}
			catch (Exception ex)
			{
				// A failed read is logged; the class then keeps its defaults, and the path is
				// marked as unreadable, so quitting does not write the defaults over the file.
				AllaNia.Error(LogLevel.Core, "Error when loading settings file: " + ex.Message + "\n" + ex.StackTrace);
				m_settingsFiles[path] = 1;
			}
		}
		else
		{
			AllaNia.Warn (LogLevel.Serialization, "Class " + obj.GetType () + " is not marked as SettingsTarget");
		}
	}

	/// <summary>
	/// Copies stored strings from the class's m_settings into obj's fields. Fields with nothing
	/// stored are left out of the member and value arrays, so they keep their current values. The
	/// class must already have a watch entry, or the indexer below throws KeyNotFoundException.
	/// </summary>
	private T InternalLoadSettings <T> (T obj, SettingFlags flags)
	{
		MemberInfo[] info = COIniFormatter.GetSerializableMembers (obj.GetType ());
		List <MemberInfo> members = new List <MemberInfo> ();
		Dictionary <string, string> settings = m_watchList[obj.GetType().Name].m_settings;
		if (settings == null)
		{
			settings = new Dictionary<string, string> ();
			m_watchList[obj.GetType ().Name].m_settings = settings;
		}

		List<object> data = new List<object> ();

		foreach (FieldInfo fi in info)
		{
			if (typeof(IDictionary).IsAssignableFrom (fi.FieldType))
			{
				// support for dictionaries
				object o = COIniFormatter.HandleDictionary (fi, settings);
				// Null means nothing is stored for this dictionary, so the field is left out.
				if (o != null)
				{
					data.Add (Convert.ChangeType (o, fi.FieldType));
					members.Add (fi);
				}
			}
			else if (typeof(IList).IsAssignableFrom (fi.FieldType))
			{
				// support for lists and arrays
				IList list = COIniFormatter.HandleList (fi, settings);
				if (list != null)
				{
					if (fi.FieldType.IsArray)
					{
						// Arrays are rebuilt at the stored length with the exact element type:
						// three stored ints for an int[] field give a new int[3].
						Array arr = Array.CreateInstance (fi.FieldType.GetElementType (), list.Count);
						list.CopyTo (arr, 0);
						data.Add (arr);
					}
					else
					{
						data.Add (Convert.ChangeType (list, fi.FieldType));
					}

					members.Add (fi);
				}
			}
			else
			{
				try
				{
					if (settings.ContainsKey (fi.Name))
					{
						data.Add (ValueConverter.ConvertType (settings[fi.Name], fi.FieldType));
						members.Add (fi);
					}
					else
					{
						// Any exception in this branch, including a failed conversion or a missing
						// mandatory setting, is only logged as a warning, and the field keeps its
						// value.
						object[] attributes = fi.GetCustomAttributes (typeof(SettingAttribute), false);
						SettingAttribute attribute = (SettingAttribute)attributes[0];
						if (!attribute.Optional) // Mandatory settings throw exception
						throw new ArgumentException ("The setting " + fi.Name + " is not optional and was not found");
					}
				}
				catch (Exception ex)
				{
					AllaNia.Warn (LogLevel.Core, ex.Message);
				}
			}
		}

		return (T)FormatterServices.PopulateObjectMembers (obj, members.ToArray (), data.ToArray ());
	}

	/// <summary>
	/// Appends this class's section, so classes that share one target file each add their own part
	/// to the same ".tmp". OnApplicationQuit deletes old ".tmp" files first, so these appends start
	/// from empty.
	/// </summary>
	private bool InternalSaveSettingsFile(string name, ClassInfo info)
	{
		string newTemp = info.m_settingsFile + ".tmp";
		using (FileStream stream = new FileStream(newTemp, FileMode.Append, FileAccess.Write))
		{
			COIniFormatter f = new COIniFormatter ();
			f.className = name;
			f.Serialize (stream, info);
			return true;
		}
	}

	/// <summary>
	/// Turns obj's field values into strings in m_settings without touching disk. Scalar fields are
	/// stored under their name; collection items are stored under "name[index]" or "name[key]". A
	/// List&lt;int&gt; speeds of {5, 7} gives speeds[0]=5 and speeds[1]=7. A field that fails is
	/// logged and skipped, and the result is always true.
	/// </summary>
	private bool InternalSaveSettings <T> (T obj)
	{
		MemberInfo[] info = COIniFormatter.GetSerializableMembers (obj.GetType ());
		object[] data = FormatterServices.GetObjectData (obj, info);
		Dictionary <string, string> settings = m_watchList[obj.GetType().Name].m_settings;
		if (settings == null)
		{
			settings = new Dictionary<string, string> ();
			m_watchList[obj.GetType ().Name].m_settings = settings;
		}

		for (int i = 0; i < data.Length; ++i)
		{
			try
			{
				FieldInfo fi = (FieldInfo)info[i];
				// Thrown before stale keys are dropped, so a null field keeps its earlier stored
				// strings.
				if (data[i] == null)
					throw new Exception(info[i].Name + " is null - skipping serialization");

				// A collection's earlier keys are dropped first, so items it no longer holds are not
				// read back.
				List<string> staleKeys = new List<string> ();
				// The "name[" prefix matches only this field's collection keys. The field's own
				// scalar key is not touched, and neither are the keys of a field named "names".
				foreach (string key in settings.Keys)
					if (key.StartsWith (info[i].Name + "["))
						staleKeys.Add (key);
				foreach (string key in staleKeys)
					settings.Remove (key);

				// Arrays and generic lists are written by index, an ArrayList takes the second
				// branch, and any other IList is rejected.
				if (data[i] is IList)
				{
					// support for lists and arrays
					if (fi.FieldType.IsArray || fi.FieldType.IsGenericType)
					{
						IList list = (IList)data[i];
						for (int j = 0; j < list.Count; ++j)
						{
							settings [info [i].Name + "[" + j + "]"] = ValueConverter.Modifier (list [j]);
						}
					}
					else if (data[i] is ArrayList)
					{
						ArrayList list = (ArrayList)data[i];
						for (int j = 0; j < list.Count; ++j)
						{
							settings [info [i].Name + "[" + j + "]"] = ValueConverter.Modifier (list [j]);
						}
					}
					else
					{
						throw new ArgumentException (fi.Name + " of type " + fi.FieldType + " is not serializable");
					}
				}
				else if (data[i] is IDictionary)
				{
					// support for dictionaries
					if (fi.FieldType.IsGenericType)
					{
						IDictionary dict = (IDictionary)data[i];
						IDictionaryEnumerator en = dict.GetEnumerator ();
						while (en.MoveNext ())
						{
							// Keys are written with ToString, so {"low": 1} in a field named
							// levels gives levels[low]=1.
							settings [info [i].Name + "[" + en.Key.ToString () + "]"] = ValueConverter.Modifier (en.Value);
						}
					}
					else
					{
						throw new ArgumentException (fi.Name + " of type " + fi.FieldType + " is not serializable");
					}
				}
				else
					settings [info [i].Name] = ValueConverter.Modifier (data [i]);
			}
			catch (Exception ex)
			{
				AllaNia.Warn (LogLevel.Core, ex.Message);
			}
		}

		return true;
	}

	/// <summary>
	/// Makes o the class's bound instance. When another instance is already bound, its values are
	/// synchronized and saved into m_settings first, so the InternalLoadSettings call that follows
	/// in InternalRegister copies them into o. A class with no serializable members is never bound.
	/// </summary>
	private void BuildWatchMapFor (object o)
	{
		ClassInfo info = m_watchList [o.GetType ().Name];
		MemberInfo[] settingFields = COIniFormatter.GetSerializableMembers (o.GetType ());
		if (settingFields.Length > 0)
		{
			// Actions for objects that need to be re-registered
			if (info.m_object != null)
			{
				// SynchronizeValues is an optional parameterless non-public instance method. It is
				// called before values are read whenever the object defines it.
				MethodInfo changer = info.m_object.GetType ().GetMethod ("SynchronizeValues", 
					BindingFlags.Instance | BindingFlags.NonPublic);

				if (changer != null)
					changer.Invoke (info.m_object, new object[]{ });

				InternalSaveSettings (info.m_object);
			}

			List <FieldInfo> f = new List <FieldInfo> ();
			foreach (MemberInfo mi in settingFields)
				f.Add ((FieldInfo)mi);

			info.m_fields = f;
			info.m_object = o;
		}
	}

	/// <summary>
	/// Order matters: the file is read only the first time the class name is seen, then obj is
	/// bound, then the stored values are copied into it.
	/// </summary>
	private void InternalRegister <T> (T obj, SettingFlags flags)
	{
		//Load file
		if(!m_watchList.ContainsKey (obj.GetType ().Name))
			InternalLoadSettingsFile(obj, flags);

		// We need to make sure we refresh the watch list
		BuildWatchMapFor(obj);

		// Consolidation
		InternalLoadSettings (obj, flags);
	}

	private void InternalUnregister <T> (T obj)
	{
		// Syncs and saves obj into m_settings even when obj is not the bound instance. The class
		// needs a watch entry, or the save throws.
		MethodInfo changer = obj.GetType ().GetMethod ("SynchronizeValues", 
			BindingFlags.Instance | BindingFlags.NonPublic);
		
		if (changer != null)
			changer.Invoke (obj, new object[]{ });
			
		InternalSaveSettings (obj);
		
		// A newer instance of the class that registered since stays bound.
		if (m_watchList.ContainsKey (obj.GetType ().Name) && m_watchList [obj.GetType ().Name].m_object == (object)obj)
		{
			ClassInfo info = m_watchList [obj.GetType ().Name];
			info.m_fields = null;
			info.m_object = null;
		}
	}

	public static void RemoveSettingFile (string name)
	{
		// Only the file on disk is deleted; the in-memory watch entry and its settings remain.
		File.Delete (Application.persistentDataPath + "/" + name + ".ini");
	}

	// Static routines
	public static void Register <T> (T obj, SettingFlags flags)
	{
		Singleton<GlobalSettings>.instance.InternalRegister (obj, flags);
	}

	public static void Unregister <T> (T obj)
	{
		Singleton<GlobalSettings>.instance.InternalUnregister (obj);
	}

	/// <summary>
	/// Works without Register only once the class's watch entry exists. The overload below passes
	/// SettingFlags.FindByClass.
	/// </summary>
	public static T LoadSettings <T> (T obj, SettingFlags flags)
	{
		return Singleton<GlobalSettings>.instance.InternalLoadSettings (obj, flags);
	}

	public static T LoadSettings <T> (T obj)
	{
		return Singleton<GlobalSettings>.instance.InternalLoadSettings (obj, SettingFlags.FindByClass);
	}

	public static bool SaveSettings <T> (T obj)
	{
		return Singleton<GlobalSettings>.instance.InternalSaveSettings (obj);
	}

	/// <summary>
	/// Every ".tmp" written here has its path in m_settingsFiles, because InternalLoadSettingsFile
	/// always adds a watch entry and its path together. A class with no bound instance is still
	/// written from its stored strings.
	/// </summary>
	void OnApplicationQuit ()
	{
		bool hadAnError = false;
		foreach (string str in m_settingsFiles.Keys)
		{
			string newTemp = str + ".tmp";
			File.Delete(newTemp);
		}

		AllaNia.Log (LogLevel.Core, "Saving settings");
		try
		{
			foreach (KeyValuePair <string, ClassInfo> pair in m_watchList)
			{
				if (pair.Value.m_object != null)
				{
					MethodInfo changer = pair.Value.m_object.GetType ().GetMethod ("SynchronizeValues", 
						BindingFlags.Instance | BindingFlags.NonPublic);
					
					if (changer != null)
						changer.Invoke (pair.Value.m_object, new object[] { });

					AllaNia.Log (LogLevel.Serialization, "Serializing properties for " + pair.Value.m_object.GetType ());
					InternalSaveSettings (pair.Value.m_object);
				}

				InternalSaveSettingsFile (pair.Key, pair.Value);
			}
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Core, "Saving settings failed: " + ex.Message + "\n" + ex.StackTrace);
			// On any failure all temporary files are discarded, so nothing is finalized from a
			// partly written one.
			hadAnError = true;
			foreach (string str in m_settingsFiles.Keys)
			{
				string newTemp = str + ".tmp";
				File.Delete(newTemp);
			}
		}

		//Rename files as final
		if(!hadAnError)
		{
			foreach (string str in m_settingsFiles.Keys)
			{
				// A file that could not be read is kept as it is.
				if (m_settingsFiles[str] == 0)
					CloudManager.instance.FinishTemporaryFile(str);
				else
					File.Delete(str + ".tmp");
			}
		}
	}

}
