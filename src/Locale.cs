/*
 * Loads localized strings from XML arrays of id/text pairs, keeps the active language's strings in
 * one dictionary, and formats money, times, percentages and numbers with those strings and the
 * locale's separators. PreloadAvailability scans bundled resources under "Locale" and the XML
 * files in the Data/Locale folder, and groups each file that declares both ID_LANGUAGE and
 * ID_LANGUAGE_ISO-639-1 under one LanguageLinker per language name. SetLocale resolves a linker by
 * name, and ReloadLocaleStrings merges all of that linker's files, fills gaps from English, then
 * rebuilds the culture the Format methods use. Awake registers the console command, then preloads
 * and applies the saved language; file-watcher events hand their work to a dispatcher that rescans
 * and, on a change, reloads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using UnityEngine;

public class Locale : Singleton<Locale>, FileWatcherInterface
{
	/// <summary>
	/// One serialized id/text pair; every locale file deserializes to an array of these.
	/// </summary>
	[Serializable]
	public class LocaleData
	{
		public string m_id;

		public string m_text;
	}

	/// <summary>
	/// Groups every file found for one language name, so a language can be split over several
	/// resources and data-folder files that are loaded together.
	/// </summary>
	[Serializable]
	public class LanguageLinker
	{
		[Serializable]
		public class PartialLanguagePath
		{
			public string m_path;

			/// <summary>
			/// True when m_path is a Resources path loaded as a TextAsset, false when it is a
			/// file-system path opened with FileStream.
			/// </summary>
			public bool m_resource;

			public PartialLanguagePath(string path, bool resource)
			{
				m_path = path;
				m_resource = resource;
			}
		}

		/// <summary>
		/// Taken from ID_LANGUAGE; linkers are looked up by this value, so it acts as the key for
		/// the language.
		/// </summary>
		public string m_name;

		public string m_code;

		public List<PartialLanguagePath> m_paths;

		public LanguageLinker(string name, string code)
		{
			m_name = name;
			m_code = code;
			m_paths = new List<PartialLanguagePath>();
		}

		/// <summary>
		/// Adds the path unless an entry with the same path string already exists, in which case
		/// the existing entry's resource flag is left unchanged. The comparison is exact, so two
		/// spellings of one file count as two paths.
		/// </summary>
		public void AddPartialPath(string path, bool resource)
		{
			bool isNewPath = true;
			using (List<PartialLanguagePath>.Enumerator enumerator = m_paths.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					PartialLanguagePath current = enumerator.Current;
					if (path == current.m_path)
					{
						isNewPath = false;
					}
				}
			}
			if (isNewPath)
			{
				m_paths.Add(new PartialLanguagePath(path, resource));
			}
		}
	}

	/// <summary>
	/// Linker whose files fill m_currentLocaleDictionary; null until a SetLocale call succeeds.
	/// </summary>
	private LanguageLinker m_currentLanguageLinker;

	/// <summary>
	/// Culture set on the thread while a Format method runs; it starts as the system culture and is
	/// rebuilt with the locale's separators by ReloadLocaleStrings.
	/// </summary>
	private CultureInfo m_currentCultureInfo;

	/// <summary>
	/// Maps string id to text for the current language, including any English fill-ins.
	/// </summary>
	private Dictionary<string, string> m_currentLocaleDictionary;

	private List<LanguageLinker> m_languageLinkers;

	public Locale()
	{
		m_currentLocaleDictionary = new Dictionary<string, string>();
		m_languageLinkers = new List<LanguageLinker>();
		m_currentCultureInfo = CultureInfo.CurrentCulture;
	}

	private string Command_Locale(params string[] args)
	{
		// args[1] holds the subcommand word. Unload empties the dictionary, so Get then returns
		// ids, while the current linker stays set.
		if (args[1] == "list")
		{
			return ListLocales();
		}
		if (args[1] == "unload")
		{
			m_currentLocaleDictionary.Clear();
			GUIResources.Invalidate();
			return "Locale unloaded";
		}
		return null;
	}

	private string Command_SetLocale(params string[] args)
	{
		// When the console asks for parameter choices, answer with the known locale names;
		// otherwise args[2] is passed as the locale name.
		if (args[0] == ConsoleCommand.QueryParameters)
		{
			return ListLocales();
		}
		if (SetLocale(args[2]))
		{
			return "Locale is now set to: " + m_currentLanguageLinker.m_name;
		}
		return "Operation failed";
	}

	private void Awake()
	{
		Console.RegisterCommand(new ConsoleCommand("locale", "list | set <locale> | unload", new ConsoleCommand[3]
		{
			new ConsoleCommand("set", Command_SetLocale, "Sets the game language - set <locale>", new ConsoleCommand[1] { ConsoleCommand.UserParameter }),
			new ConsoleCommand("list", Command_Locale, "Lists the locales available"),
			new ConsoleCommand("unload", Command_Locale, "Unload the current locale")
		}));
		// Availability must be scanned before SetLocale, because the language name is resolved
		// against m_languageLinkers.
		PreloadAvailability();
		SetLocale(SettingsManager.language);
	}

	public void EventFileCreated(object sender, FileSystemEventArgs e)
	{
		AllaNia.Log(LogLevel.FileWatcher, "File created " + e.FullPath);
		// FileSystemWatcher raises its events on a worker thread, so the rescan, which loads Unity
		// resources, is queued on the dispatcher instead of running here.
		ThreadHelper.Dispatcher.Dispatch(delegate
		{
			PreloadAvailability();
		});
	}

	public void EventFileChanged(object sender, FileSystemEventArgs e)
	{
		AllaNia.Log(LogLevel.FileWatcher, "File changed " + e.FullPath);
		// A changed file may alter the current language's text, so after the rescan the current
		// language is reloaded by name.
		ThreadHelper.Dispatcher.Dispatch(delegate
		{
			PreloadAvailability();
			SetLocale(m_currentLanguageLinker.m_name);
		});
	}

	public void EventFileDeleted(object sender, FileSystemEventArgs e)
	{
		AllaNia.Log(LogLevel.FileWatcher, "File deleted " + e.FullPath);
		ThreadHelper.Dispatcher.Dispatch(delegate
		{
			PreloadAvailability();
		});
	}

	public void EventFileRenamed(object sender, RenamedEventArgs e)
	{
		AllaNia.Log(LogLevel.FileWatcher, "Renamed " + e.OldFullPath + " to " + e.FullPath);
		ThreadHelper.Dispatcher.Dispatch(delegate
		{
			PreloadAvailability();
		});
	}

	public void EventError(object sender, ErrorEventArgs e)
	{
		AllaNia.Log(LogLevel.FileWatcher, "Error " + e.GetException());
	}

	/// <summary>
	/// Space-separated names in the order languages were first found; empty when none are known.
	/// </summary>
	public string ListLocales()
	{
		string names = string.Empty;
		for (int i = 0; i < m_languageLinkers.Count; i++)
		{
			names += m_languageLinkers[i].m_name;
			if (i < m_languageLinkers.Count - 1)
			{
				names += " ";
			}
		}
		return names;
	}

	public static string GetCurrentLocaleName()
	{
		// Returns an empty string rather than null before any locale has been set.
		if (instance.m_currentLanguageLinker != null)
		{
			return instance.m_currentLanguageLinker.m_name;
		}
		return string.Empty;
	}

	public static string GetCurrentLocaleCode()
	{
		if (instance.m_currentLanguageLinker != null)
		{
			return instance.m_currentLanguageLinker.m_code;
		}
		return string.Empty;
	}

	public static string[] GetLocales()
	{
		string[] names = new string[instance.m_languageLinkers.Count];
		for (int i = 0; i < instance.m_languageLinkers.Count; i++)
		{
			names[i] = instance.m_languageLinkers[i].m_name;
		}
		return names;
	}

	public static bool SetLocale(string language)
	{
		return instance.InternalSetLocale(language);
	}

	/// <summary>
	/// Returns the id itself when missing, so callers always get text to show; use TryGet to detect
	/// absence.
	/// </summary>
	public static string Get(string id)
	{
		return instance.GetLocale(id);
	}

	/// <summary>
	/// Each Format method swaps the thread culture to the locale's culture so the format string's
	/// numeric specifiers use its separators, and restores the previous culture in finally even if
	/// formatting throws. The amount is in hundredths and integer division drops them, e.g. 12345
	/// becomes 123.
	/// </summary>
	public static string FormatMoneyShort(long amount)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			return string.Format(instance.GetLocale("ID_MONEY_SHORT"), amount / 100);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatMoneyLong(long amount)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			// Whole units and the absolute remainder: -12345 gives -123 and 45, so the sign
			// appears only on the whole part.
			return string.Format(instance.GetLocale("ID_MONEY_LONG"), amount / 100, Mathf.Abs((float)(amount % 100)));
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatTimeHourMin(int minutes)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			// Hours and absolute minutes, e.g. 135 gives 2 and 15.
			return string.Format(instance.GetLocale("ID_TIME_HOURMIN"), minutes / 60, Mathf.Abs(minutes % 60));
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatPercentage(int percents)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			return string.Format(instance.GetLocale("ID_PERCENTAGE"), percents);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatPercentageLarge(int percents)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			return string.Format(instance.GetLocale("ID_PERCENTAGE_LARGE"), percents);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatPercentageSmall(int oneTenThousands)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			// Input is in hundredths of a percent: 1234 gives 12 and 34.
			return string.Format(instance.GetLocale("ID_PERCENTAGE_SMALL"), oneTenThousands / 100, oneTenThousands % 100);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatNumberLarge(long number)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			return string.Format(instance.GetLocale("ID_NUMBER_LARGE"), number);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	public static string FormatNumberFixed(long number)
	{
		CultureInfo currentCulture = Thread.CurrentThread.CurrentCulture;
		try
		{
			Thread.CurrentThread.CurrentCulture = instance.m_currentCultureInfo;
			// The number is fixed point with 10 fractional bits. The shifted high part is the
			// integer, and the low 10 bits times 10, shifted back, give one truncated decimal
			// digit: 2560 gives 2 and 5 (512*10>>10), and 1100 gives 1 and 0 (76*10>>10).
			return string.Format(instance.GetLocale("ID_NUMBER_DECIMAL"), number >> 10, ((number & 0x3FF) * 10) >> 10);
		}
		finally
		{
			Thread.CurrentThread.CurrentCulture = currentCulture;
		}
	}

	/// <summary>
	/// Returns null when the id is missing, unlike Get.
	/// </summary>
	public static string TryGet(string id)
	{
		return instance.TryGetLocale(id);
	}

	private static XmlReader CreateSafeReader(Stream stream)
	{
		XmlReaderSettings settings = new XmlReaderSettings();
		// A null resolver stops the reader from fetching external DTDs or entities named in a
		// locale file.
		settings.XmlResolver = null;
		return XmlReader.Create(stream, settings);
	}

	private bool InternalSetLocale(string language)
	{
		AllaNia.Log(LogLevel.Locale, "Attempting to set " + language);
		// An unknown name yields a null linker, which ReloadLocaleStrings logs and rejects without
		// touching the current strings; GUI resources are invalidated either way.
		bool result = ReloadLocaleStrings(ResolveLinkByLocale(language));
		GUIResources.Invalidate();
		return result;
	}

	/// <summary>
	/// Reads a data-folder file only to learn its language name and code; the full text is loaded
	/// later by ReloadLocaleStrings. A file that fails to parse is logged and skipped.
	/// </summary>
	private void AddLocale(string path)
	{
		Stream stream = new FileStream(path, FileMode.Open, FileAccess.Read);
		XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
		LocaleData[] entries;
		try
		{
			entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
		}
		catch (Exception ex)
		{
			AllaNia.Error(LogLevel.Locale, "Failed to read " + path + ": " + ex.Message);
			stream.Dispose();
			return;
		}
		string language = null;
		string code = null;
		int i = 0;
		// Scanning stops once both ID_LANGUAGE and ID_LANGUAGE_ISO-639-1 have been seen; a file
		// that lacks either one is not registered.
		while (i < entries.Length)
		{
			LocaleData item = entries[i];
			if (item.m_id == "ID_LANGUAGE")
			{
				language = item.m_text;
				if (code != null)
				{
					break;
				}
			}
			else if (item.m_id == "ID_LANGUAGE_ISO-639-1")
			{
				code = item.m_text;
				if (language != null)
				{
					break;
				}
			}
			i++;
		}
		if (language != null && code != null)
		{
			LanguageLinker languageLinker = AddLanguageLinker(language, code, path, false);
			// If the file belongs to the active language, that language is reloaded so the file's
			// strings take effect; during a rescan this can happen once per matching file.
			if (m_currentLanguageLinker != null && languageLinker.m_name == m_currentLanguageLinker.m_name)
			{
				SetLocale(m_currentLanguageLinker.m_name);
			}
			AllaNia.Log(LogLevel.Locale, "Found data for " + language);
		}
		stream.Dispose();
	}

	/// <summary>
	/// Removes the whole linker that owns path, not just that path. If it was current,
	/// ReloadLocaleStrings(null) only logs and returns false, so the dictionary keeps its contents.
	/// </summary>
	private LanguageLinker RemoveLocale(string path)
	{
		LanguageLinker languageLinker = ResolveLinkByLocation(path);
		if (languageLinker != null)
		{
			m_languageLinkers.Remove(languageLinker);
			if (languageLinker == m_currentLanguageLinker)
			{
				ReloadLocaleStrings(null);
			}
			return languageLinker;
		}
		return null;
	}

	private string FilterString(string s)
	{
		return s;
	}

	/// <summary>
	/// Rebuilds the dictionary from ll's files in list order, where the first value for an id wins
	/// and later duplicates are logged. ID_LANGUAGE is not reported, since every linked file must
	/// contain it. Returns false only for a null linker.
	/// </summary>
	private bool ReloadLocaleStrings(LanguageLinker ll)
	{
		if (ll == null)
		{
			AllaNia.Error(LogLevel.Locale, "Missing locale");
			return false;
		}
		// The previous language's strings are dropped here, and from this point
		// m_currentLanguageLinker names ll.
		m_currentLocaleDictionary.Clear();
		m_currentLanguageLinker = ll;
		using (List<LanguageLinker.PartialLanguagePath>.Enumerator enumerator = ll.m_paths.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				LanguageLinker.PartialLanguagePath current = enumerator.Current;
				AllaNia.Log(LogLevel.Locale, "Loading " + ll.m_name + " with " + current.m_path);
				if (current.m_resource)
				{
					TextAsset textAsset = (TextAsset)Resources.Load(current.m_path, typeof(TextAsset));
					if (textAsset != null)
					{
						Stream stream = new MemoryStream(textAsset.bytes);
						try
						{
							XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
							LocaleData[] entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
							foreach (LocaleData localeData in entries)
							{
								// Entries with an empty id are skipped.
								if (localeData.m_id != string.Empty)
								{
									try
									{
										// Dictionary.Add throws on an existing key, which is how
										// duplicates are detected; the earlier value is kept.
										m_currentLocaleDictionary.Add(localeData.m_id, FilterString(localeData.m_text));
									}
									catch
									{
										if (localeData.m_id != "ID_LANGUAGE")
										{
											AllaNia.Error(LogLevel.Locale, "Duplicate entry found in " + current.m_path + " [" + textAsset.name + "] with " + localeData.m_id);
										}
									}
								}
							}
						}
						finally
						{
							if (stream != null)
							{
								stream.Dispose();
							}
						}
					}
					else
					{
						AllaNia.Error(LogLevel.Locale, "Failed to load " + current.m_path);
					}
				}
				else
				{
					Stream stream = new FileStream(current.m_path, FileMode.Open, FileAccess.Read);
					try
					{
						XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
						LocaleData[] entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
						foreach (LocaleData localeData in entries)
						{
							if (localeData.m_id != string.Empty)
							{
								try
								{
									m_currentLocaleDictionary.Add(localeData.m_id, FilterString(localeData.m_text));
								}
								catch
								{
									if (localeData.m_id != "ID_LANGUAGE")
									{
										AllaNia.Error(LogLevel.Locale, "Duplicate entry found in " + current.m_path + " with " + localeData.m_id + "(\"" + localeData.m_text + "\")");
									}
								}
							}
						}
					}
					finally
					{
						if (stream != null)
						{
							stream.Dispose();
						}
					}
				}
			}
		}
		// For any other language, English entries fill only the ids still missing, so the locale's
		// own text always wins; e.g. 3 absent ids produce a warning count of 3.
		if (ll.m_name != "English")
		{
			// ll now refers to the English linker; nothing is filled when no English is known.
			ll = ResolveLinkByLocale("English");
			int substitutedCount = 0;
			if (ll != null)
			{
				using (List<LanguageLinker.PartialLanguagePath>.Enumerator enumerator = ll.m_paths.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						LanguageLinker.PartialLanguagePath current = enumerator.Current;
						if (current.m_resource)
						{
							TextAsset textAsset = (TextAsset)Resources.Load(current.m_path, typeof(TextAsset));
							if (textAsset != null)
							{
								Stream stream = new MemoryStream(textAsset.bytes);
								try
								{
									XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
									LocaleData[] entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
									foreach (LocaleData localeData in entries)
									{
										if (localeData.m_id != string.Empty && !m_currentLocaleDictionary.ContainsKey(localeData.m_id))
										{
											m_currentLocaleDictionary.Add(localeData.m_id, FilterString(localeData.m_text));
											substitutedCount++;
										}
									}
								}
								finally
								{
									if (stream != null)
									{
										stream.Dispose();
									}
								}
							}
						}
						else
						{
							Stream stream = new FileStream(current.m_path, FileMode.Open, FileAccess.Read);
							try
							{
								XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
								LocaleData[] entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
								foreach (LocaleData localeData in entries)
								{
									if (localeData.m_id != string.Empty && !m_currentLocaleDictionary.ContainsKey(localeData.m_id))
									{
										m_currentLocaleDictionary.Add(localeData.m_id, FilterString(localeData.m_text));
										substitutedCount++;
									}
								}
							}
							finally
							{
								if (stream != null)
								{
									stream.Dispose();
								}
							}
						}
					}
				}
			}
			if (substitutedCount != 0)
			{
				AllaNia.Warn(LogLevel.Locale, substitutedCount + " missings strings substituted with English!");
			}
		}
		// Copies label text to a control id only when that id has no text of its own and the label
		// exists.
		Duplicate("UILABEL_Toggle underground view", "CONTROL_UndergroundView");
		Duplicate("UILABEL_Show large map", "CONTROL_LargeMap");
		Duplicate("UILABEL_Show transport zones", "CONTROL_TransportZones");
		// A fresh culture from the system LCID, overlaid with the locale's separators; if those
		// ids are missing, Get returns the id string itself as the separator.
		m_currentCultureInfo = new CultureInfo(CultureInfo.CurrentCulture.LCID);
		m_currentCultureInfo.NumberFormat.NumberDecimalSeparator = Get("ID_DECIMAL_SEPARATOR");
		string groupSeparator = Get("ID_GROUP_SEPARATOR");
		// The token {SPACE} in the locale text stands for a plain space.
		if (groupSeparator == "{SPACE}")
		{
			m_currentCultureInfo.NumberFormat.NumberGroupSeparator = " ";
		}
		else
		{
			m_currentCultureInfo.NumberFormat.NumberGroupSeparator = groupSeparator;
		}
		return true;
	}

	private void Duplicate(string src, string dest)
	{
		if (!m_currentLocaleDictionary.ContainsKey(dest))
		{
			string value;
			if (m_currentLocaleDictionary.TryGetValue(src, out value))
			{
				m_currentLocaleDictionary.Add(dest, value);
			}
		}
	}

	/// <summary>
	/// Returns the existing linker for language, keeping its first code even if this file's code
	/// differs, and appends the path. A new linker is added to the list only after its first path
	/// is set.
	/// </summary>
	private LanguageLinker AddLanguageLinker(string language, string code, string path, bool resource)
	{
		bool isNewLanguage = false;
		LanguageLinker languageLinker = ResolveLinkByLocale(language);
		if (languageLinker == null)
		{
			languageLinker = new LanguageLinker(language, code);
			isNewLanguage = true;
		}
		languageLinker.AddPartialPath(path, resource);
		if (isNewLanguage)
		{
			m_languageLinkers.Add(languageLinker);
		}
		return languageLinker;
	}

	/// <summary>
	/// Clears the list and rebuilds it. Assets under Locale whose names start with strings_ are
	/// registered as Resources paths "Locale/&lt;name&gt;", then every *.xml in the data folder
	/// goes through AddLocale. Resources come first, so a language's resource paths load before its
	/// data files and win on duplicate ids.
	/// </summary>
	private void PreloadAvailability()
	{
		m_languageLinkers.Clear();
		UnityEngine.Object[] assets = Resources.LoadAll("Locale");
		foreach (UnityEngine.Object asset in assets)
		{
			if (asset.name.StartsWith("strings_"))
			{
				TextAsset textAsset = Utilities.SafeCast<TextAsset>(asset);
				if (textAsset != null)
				{
					Stream stream = new MemoryStream(textAsset.bytes);
					XmlSerializer xmlSerializer = new XmlSerializer(typeof(LocaleData[]));
					LocaleData[] entries = (LocaleData[])xmlSerializer.Deserialize(CreateSafeReader(stream));
					string language = null;
					string code = null;
					int i = 0;
					while (i < entries.Length)
					{
						LocaleData localeData = entries[i];
						if (localeData.m_id == "ID_LANGUAGE")
						{
							language = localeData.m_text;
							if (code != null)
							{
								break;
							}
						}
						else if (localeData.m_id == "ID_LANGUAGE_ISO-639-1")
						{
							code = localeData.m_text;
							if (language != null)
							{
								break;
							}
						}
						i++;
					}
					if (language != null && code != null)
					{
						AddLanguageLinker(language, code, "Locale/" + textAsset.name, true);
						AllaNia.Log(LogLevel.Locale, "Found Resource for " + language);
					}
				}
			}
			else
			{
				// Assets without the strings_ prefix are logged and skipped.
				AllaNia.Warn(LogLevel.Locale, "Ignoring " + asset.name + "(This file does not belong here)");
			}
		}
		DirectoryInfo directoryInfo = new DirectoryInfo(Application.dataPath + "/Data/Locale");
		FileInfo[] files = directoryInfo.GetFiles("*.xml");
		foreach (FileInfo fileInfo in files)
		{
			AddLocale(fileInfo.FullName);
		}
	}

	/// <summary>
	/// Linear search by exact, case-sensitive name; the first match wins.
	/// </summary>
	private LanguageLinker ResolveLinkByLocale(string language)
	{
		using (List<LanguageLinker>.Enumerator enumerator = m_languageLinkers.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				LanguageLinker current = enumerator.Current;
				if (current.m_name == language)
				{
					return current;
				}
			}
		}
		return null;
	}

	/// <summary>
	/// Finds the first linker that holds an exact path string among its partial paths.
	/// </summary>
	private LanguageLinker ResolveLinkByLocation(string path)
	{
		using (List<LanguageLinker>.Enumerator enumerator = m_languageLinkers.GetEnumerator())
		{
			while (enumerator.MoveNext())
			{
				LanguageLinker current = enumerator.Current;
				using (List<LanguageLinker.PartialLanguagePath>.Enumerator enumerator2 = current.m_paths.GetEnumerator())
				{
					while (enumerator2.MoveNext())
					{
						LanguageLinker.PartialLanguagePath current2 = enumerator2.Current;
						if (current2.m_path == path)
						{
							return current;
						}
					}
				}
			}
		}
		return null;
	}

	private string GetLocale(string id)
	{
		string value;
		if (m_currentLocaleDictionary.TryGetValue(id, out value))
		{
			return value;
		}
		return id;
	}

	private string TryGetLocale(string id)
	{
		string value;
		if (m_currentLocaleDictionary.TryGetValue(id, out value))
		{
			return value;
		}
		return null;
	}
}
