/*
 * Reads and writes INI-style settings text: a bracketed header names a class, and each following
 * "key = value" line becomes an entry in a string dictionary for that class. Deserialize fills the
 * Target dictionary, keyed by the class's short type name, so Target must be assigned first.
 * Serialize writes one ClassInfo back under the className header. The static helpers then turn
 * those strings into typed values: GetSerializableMembers finds the fields marked with
 * SettingAttribute, and HandleDictionary and HandleList build a collection field from keys written
 * as "Name[index]", passing each value through ValueConverter.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

class COIniFormatter : IFormatter
{
	/// <summary>
	/// Destination for Deserialize, keyed by classType.Name; it must be set through Target before
	/// Deserialize runs, or the lookup for the first known section throws.
	/// </summary>
	private Dictionary<string, GlobalSettings.ClassInfo> m_target;
	private Type						m_searchType;
	private SerializationBinder			m_binder;
	private StreamingContext			m_context;
	private ISurrogateSelector			m_surrogateSelector;

	/// <summary>
	/// Copied into the ClassInfo entries that Deserialize creates; existing entries keep their own
	/// file.
	/// </summary>
	public string filename;
	/// <summary>
	/// Header text that Serialize writes; Deserialize ignores it and reads headers from the stream
	/// instead.
	/// </summary>
	public string className;

	public COIniFormatter()
	{
		m_context = new StreamingContext(StreamingContextStates.All);
	}

	private static char[] delim = { '=' };
	private static char[] collectionDelim = { '[', ']' };
	private static string[] commentDelim = { "//" };

	/// <summary>
	/// Adds only fields declared on type itself (DeclaredOnly), static or instance, public or not,
	/// that carry SettingAttribute directly; inherited fields come from the caller's walk up the
	/// base chain.
	/// </summary>
	private static void GetFields(Type reflectedType, Type type, ArrayList fields)
	{
		FieldInfo[] fis = type.GetFields(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);

		foreach( FieldInfo fi in fis )
		{
			if( fi.GetCustomAttributes(typeof(SettingAttribute), false).Length > 0 )
				fields.Add(fi);
		}
	}

	public static MemberInfo[] GetSerializableMembers( Type type )
	{
		if( type == null ) throw new ArgumentNullException("type");
		ArrayList fields = new ArrayList();

		// Walks from the given type toward the root, derived class first, so a subclass's fields
		// come before its base's. MonoBehaviour and its bases are never scanned; a type not
		// derived from MonoBehaviour is scanned up to and including object.
		Type baseType = type;
		while( baseType != null )
		{
			GetFields(type, baseType, fields);
			baseType = baseType.BaseType;
			if( baseType == typeof(MonoBehaviour) )
				break;
		}

		MemberInfo[] mi = new MemberInfo[fields.Count];
		fields.CopyTo(mi);
		return mi;
	}

	public System.Object Deserialize(System.IO.Stream serializationStream)
	{
		NonClosingStreamReader reader = new NonClosingStreamReader(serializationStream, System.Text.Encoding.UTF8);
		try
		{
			string line = null;

			while( true )
			{
				// line already holds the next header name when the previous section stopped at
				// one; otherwise lines are skipped until a bracketed one appears.
				if ((line == null) || (line.Length == 0))
				{
					bool bracketed = false;
					while (reader.Peek() >= 0)
					{
						line = reader.ReadLine();
						bracketed = false;
						line = Utilities.RemoveLeadingAndTrailingChar(line,"[","]", out bracketed);
						if (bracketed)
							break;
					}
					// No header left in the stream ends parsing.
					if (bracketed == false)
						break;
				}

				// Type.GetType resolves the header text as a type name; a type outside the calling
				// assembly or mscorlib needs an assembly-qualified name here.
				Type classType = Type.GetType(line);
				if (classType == null)
					AllaNia.Warn(LogLevel.Serialization, "Missing class type \""+line+"\"");
				Dictionary<string, string> dict = new Dictionary<string, string>();
				bool header = false;


				// Collects pairs until the next header or the end of the stream; a repeated key
				// keeps its last value. Header text is left in line for the next pass.
				while( reader.Peek() >= 0 )
				{
					line = reader.ReadLine();
					line = line.Trim();

					bool bracketed = false;
					line = Utilities.RemoveLeadingAndTrailingChar(line,"[","]", out bracketed);
					if (bracketed)
					{
						header = true;
						break;
					}
						
					// comment, continue loop
					if (line == string.Empty || line.StartsWith(commentDelim[0]) )
						continue;

					// Text after "//" is dropped; a line with no "=" makes set[1] throw, which the
					// outer catch logs and passes on, ending the parse. The value is all after the
					// first "=".
					string[] comments = line.Split(commentDelim, StringSplitOptions.None);
					string[] set = comments[0].Split(delim, 2);
					// Keys and values are trimmed, so "a = b" and "a=b" give the same entry,
					// matching the "{0} = {1}" form Serialize writes.
					dict[set[0].Trim()] = set[1].Trim();
				}

				GlobalSettings.ClassInfo settings;
				// An unknown type leaves classType null, so that section is skipped and parsing
				// continues with the next header.
				if (classType == null)
				{
					if (!header)
						break;
					continue;
				}
				// A section for an already registered class replaces its whole settings
				// dictionary, so a second header for the same class in one stream drops the first
				// one's keys.
				if(!this.m_target.TryGetValue(classType.Name, out settings))
				{
					settings = new GlobalSettings.ClassInfo();
					settings.m_settingsFile = filename;
					this.m_target.Add(classType.Name, settings);
				}

				settings.m_settings = dict;
			}

			reader.Close();
		} // try
		catch(System.Exception e) 
		{
			// Logs, then rethrows so the caller sees the failure; Target may already hold the
			// sections parsed before it.
			AllaNia.Warn(LogLevel.Core, e.Message);
			throw;
		}
		finally
		{
			reader.Close();
		}
		// The only return; results are delivered through Target.
		return null;
	}

	public void Serialize(System.IO.Stream serializationStream,
	                      System.Object o)
	{
		// o must be a GlobalSettings.ClassInfo; any other object throws InvalidCastException here,
		// before the writer exists and outside the catch.
		GlobalSettings.ClassInfo ci = ((GlobalSettings.ClassInfo)o);
		
		NonClosingStreamWriter writer = new NonClosingStreamWriter(serializationStream, System.Text.Encoding.UTF8);

		try
		{
			// The header comes from className, not from ci, so set it before calling. A value
			// containing "//" loses the rest on reading back, since Deserialize cuts lines there.
			writer.WriteLine("[{0}]", this.className);
			Dictionary<string, string> dict = ci.m_settings;
			
			if (dict != null)
				foreach(KeyValuePair<string, string> c in dict)
				{
					writer.WriteLine("{0} = {1}", c.Key, c.Value);
				}
		}
		catch(System.Exception e) { AllaNia.Warn(LogLevel.Core, e.Message); }
		finally {
			// WriteLine of "\n" emits two line breaks, leaving a blank line before the next
			// section written to the same stream; it runs even after a logged failure.
			writer.WriteLine("\n");
			writer.Close(); 
		}
	}

	/// <summary>
	/// Builds the value for a Dictionary-typed setting field from entries named "FieldName[key]".
	/// Example: for a field m_costs of Dictionary&lt;SomeEnum,int&gt;, the entry "m_costs[Wood]" =
	/// "5" splits into "m_costs", "Wood" and ""; the key goes through Enum.Parse by name and "5"
	/// through ValueConverter to int. Every failure is logged and yields null rather than throwing.
	/// </summary>
	public static object HandleDictionary(FieldInfo fieldInfo, Dictionary<string, string> sdict)
	{
		try 
		{	
			bool foundAny = false;
			Type[] tpa = fieldInfo.FieldType.GetGenericArguments();

			if (!fieldInfo.FieldType.IsGenericType)
				throw new System.ArgumentException	("Unsupported setting type " + fieldInfo.FieldType.ToString());
			
			// Needs a public parameterless constructor on the field type.
			IDictionary dict =  (IDictionary)Activator.CreateInstance(fieldInfo.FieldType);
			foreach(KeyValuePair<string, string> c in sdict)
			{
				string[] sp = c.Key.Split(collectionDelim);
				
				// The name is compared before trimming, so "m_costs [Wood]" with a space does not
				// match.
				if (sp.Length > 1 && sp[0] == fieldInfo.Name)
				{
					try 
					{
						sp[0] = sp[0].Trim();
						sp[1] = sp[1].Trim();

						if (tpa.Length > 1)
						{
							object v = Convert(c.Value, tpa[1]);
							if (tpa[0].IsEnum)
							{
								// IDictionary.Add throws on a repeated key: "m_costs[Wood]" and
								// "m_costs[ Wood]" are distinct source keys but equal after
								// trimming, so the second is logged and skipped.
								dict.Add(Enum.Parse(tpa[0], sp[1]), v);
							}
							else
							{
								object k = Convert(sp[1], tpa[0]);
								dict.Add(k, v);
							}
						} // if
						// Reached only when nothing above threw, so a field whose entries all
						// failed counts as missing.
						foundAny = true;
					}
					catch(System.Exception e)
					{
						AllaNia.Warn(LogLevel.Core, e.Message);
					}
				}
			}

			if (foundAny)
				return dict;
			else
			{
				object[] objectAttributes = fieldInfo.GetCustomAttributes(typeof(SettingAttribute), false);
				SettingAttribute sa = (SettingAttribute)objectAttributes[0];
				// A missing required setting is reported through the outer catch as a warning; the
				// caller gets null either way.
				if (!sa.Optional)
					throw new System.ArgumentException("The setting " + fieldInfo.Name + " is not optional and was not found");

				return null;
			}
		}
		catch(System.Exception e) 
		{ 
			AllaNia.Warn(LogLevel.Core, e.Message);
			return null;
		}
	}

	/// <summary>
	/// Fills a generic list, array or ArrayList field from entries named "FieldName[index]". The
	/// count of matching entries fixes the size, so indices must run 0..n-1: with entries m_x[0]
	/// and m_x[5], n is 2 and index 5 is rejected. Each bad entry is logged and skipped; an overall
	/// failure returns null.
	/// </summary>
	public static System.Collections.IList HandleList(FieldInfo fieldInfo, Dictionary<string, string> sdict)
	{
		try 
		{	
			bool		isArrayList = false;
			int			arraySize = 0;

			foreach(KeyValuePair<string, string> c in sdict)
			{
				string[] sp = c.Key.Split(collectionDelim);
				if (sp.Length > 1 && sp[0] == fieldInfo.Name)
				{
					arraySize++;
				}
			}

			Type[] tpa = fieldInfo.FieldType.GetGenericArguments();

			Type t = fieldInfo.FieldType.GetElementType();
			bool isReallyAList = false;

			IList list = null;

			if (fieldInfo.FieldType.IsGenericType)
			{
				// The int argument is only a capacity, so the list is padded with defaults, or
				// null for reference types, to make indices 0..n-1 assignable through the indexer.
				list = (IList)Activator.CreateInstance(fieldInfo.FieldType, arraySize); 
				for (int i = 0; i < arraySize; i++)
				{
					if (tpa[0].IsValueType)
						list.Add(Activator.CreateInstance(tpa[0]));
					else
						list.Add(null);
				}
			}
			else if (fieldInfo.FieldType.IsArray)
			{
				// Arrays use the element type t; tpa is empty for them, so every value, enums
				// included, goes through Convert with t below.
				list = Array.CreateInstance(t, arraySize);
			}
			else if (fieldInfo.FieldType == typeof(ArrayList))
			{
				// ArrayList starts empty: entries are appended in dictionary order, and the index
				// is only range-checked, never used as a position.
				isArrayList = true;
				list = new ArrayList();
			}
			else throw new System.ArgumentException	("Unsupported setting type " + fieldInfo.FieldType.ToString());


			foreach(KeyValuePair<string, string> c in sdict)
			{
				string[] sp = c.Key.Split(collectionDelim);
				
				if (sp.Length > 1 && sp[0] == fieldInfo.Name)
				{
					sp[0] = sp[0].Trim();
					sp[1] = sp[1].Trim();
					try 
					{
						if (isArrayList)
						{
							int index;
							if (!int.TryParse(sp[1], out index))
								throw new System.FormatException("The index " + index + " of " + fieldInfo.Name + " is invalid");
							if (index >= arraySize)
								throw new System.ArgumentOutOfRangeException("The index " + index + " in the array " + fieldInfo.Name + ":" + arraySize + " is out of range");
							else
							{
								// The value must look like "TypeName(data)", e.g.
								// "System.Single(2.5)": dataType is "System.Single", and dataStr
								// "(2.5)", parentheses kept, is what Convert receives. A "(" at
								// position 0 leaves no type name and is rejected.
								int parenthesis = c.Value.IndexOf("(");
								int lastparenthesis = c.Value.LastIndexOf(")");
								if (parenthesis > 0 && lastparenthesis > 0)
								{
									string dataType = c.Value.Substring(0, parenthesis);
									Type correctType = Type.GetType(dataType);
									string dataStr = c.Value.Substring(parenthesis, lastparenthesis - parenthesis + 1);
									list.Add(Convert(dataStr, correctType));
									isReallyAList = true;
								}
								else
									throw new System.ArgumentException("The ArrayList data type for " + fieldInfo.Name + " can not be determined");
							}
						}
						else
						{
							int index;
							if (!int.TryParse(sp[1], out index))
								throw new System.FormatException("The index " + index + " of " + fieldInfo.Name + " is invalid");
							// Negative indices pass this check but throw in the indexer, and the
							// catch below logs them like other bad entries.
							if (index >= list.Count)
								throw new System.ArgumentOutOfRangeException("The index " + index + " in the array " + fieldInfo.Name + ":" + list.Count + " is out of range");
							else
							{
								if (tpa.Length > 0)
								{
									if (tpa[0].IsEnum)
									{
										// Enum elements are parsed by name; all other elements go
										// through ValueConverter.
										list[index] = Enum.Parse(tpa[0], c.Value);
									}
									else
									{
										list[index] = Convert(c.Value, tpa[0]);
									}
								}
								else
								{
									list[index] = Convert(c.Value, t);
								}
								isReallyAList = true;
							}
						}
					}
					catch(System.Exception e)
					{
						AllaNia.Warn(LogLevel.Core, e.Message);
					}
				}
			}

			// One successful entry is enough for the field to count as found.
			if (isReallyAList)
				return list;
			else
			{
				object[] objectAttributes = fieldInfo.GetCustomAttributes(typeof(SettingAttribute), false);
				SettingAttribute sa = (SettingAttribute)objectAttributes[0];
				if (!sa.Optional) 
					throw new System.ArgumentException("The setting " + fieldInfo.Name + " is not optional and was not found");

				return null;
			}
		}
		catch(System.Exception e) 
		{ 
			AllaNia.Warn(LogLevel.Core, e.Message);
			return null;
		}
	}

	/// <summary>
	/// Every key, value and element conversion in this class passes through here.
	/// </summary>
	private static object Convert(string v, Type t)
	{
		return ValueConverter.ConvertType(v, t);
	}

	public ISurrogateSelector SurrogateSelector
	{
		get { return m_surrogateSelector; }
		set { m_surrogateSelector = value; }
	}

	public SerializationBinder Binder 
	{
		get { return m_binder; }
		set { m_binder = value; }
	}
	
	public StreamingContext Context 
	{
		get { return m_context; }
		set { m_context = value; }
	}
	
	public Dictionary<string, GlobalSettings.ClassInfo> Target
	{
		get { return m_target; }
		set { m_target = value; }
	}
	
	public Type SearchType 
	{
		get { return m_searchType; }
		set { m_searchType = value; }
	}
} // class
