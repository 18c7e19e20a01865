using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// The binary format of save games, maps, scenarios, rulesets, metadata and multiplayer actions.
/// A stream opens with 0xFD and the big-endian data format version (ByteStream.GetStreamVersion
/// reads it; a stream without it has version 0), then the root object. Every byte goes through a
/// ByteStream of the caller's block size, so a serialized part always fills whole blocks and the
/// part after it in the same file starts where the reader, with the same block size, stops.
/// An object is written as a reference number: 0 for null, a number already used for the same
/// object again (so shared objects stay shared and cycles close), or the next new number followed
/// by its type's full name (a shared string) and what its Serialize writes. A shared string is
/// likewise written once and referred to by number after; a unique string is always written out.
/// Numbers of fixed size are big-endian; counts and reference numbers are 7-bit varints.
/// </summary>
public class DataSerializer
{
	/// <summary>
	/// Compares by reference, so objects that override Equals are still told apart.
	/// </summary>
	private class ReferenceComparer : IEqualityComparer<IDataContainer>
	{
		public bool Equals(IDataContainer a, IDataContainer b)
		{
			return object.ReferenceEquals(a, b);
		}

		public int GetHashCode(IDataContainer obj)
		{
			return RuntimeHelpers.GetHashCode(obj);
		}
	}

	private const int VERSION_MARKER = 0xFD;

	private static Dictionary<string, Type> s_types = new Dictionary<string, Type>();

	public GameState gameState;
	public PlayerBase player;
	/// <summary>
	/// A partial stream (multiplayer actions, metadata) refers to live objects by their IDs
	/// where a full one (a saved game or map) carries the objects themselves.
	/// </summary>
	public bool partial;
	public uint dataFormatVersion;

	private ByteStream m_stream;
	private Dictionary<IDataContainer, int> m_writtenObjects;
	private Dictionary<string, int> m_writtenStrings;
	private List<IDataContainer> m_readObjects;
	private List<string> m_readStrings;

	private DataSerializer(Stream stream, bool write, bool partial, int bufferSize, PlayerBase player)
	{
		m_stream = new ByteStream(stream, write, bufferSize);
		this.partial = partial;
		this.player = player;
		if (player != null)
		{
			gameState = player.m_gameState;
		}
		else
		{
			GameObject go = GameObject.FindGameObjectWithTag("GameState");
			if (go != null)
			{
				gameState = go.GetComponent<GameState>();
			}
		}
		if (write)
		{
			m_writtenObjects = new Dictionary<IDataContainer, int>(new ReferenceComparer());
			m_writtenStrings = new Dictionary<string, int>();
		}
		else
		{
			m_readObjects = new List<IDataContainer>();
			m_readStrings = new List<string>();
		}
	}

	// ########## STREAMS ##########

	private static DataSerializer BeginWrite(Stream stream, bool partial, int bufferSize, uint version, PlayerBase player)
	{
		DataSerializer s = new DataSerializer(stream, true, partial, bufferSize, player);
		s.dataFormatVersion = version;
		s.m_stream.WriteByte(VERSION_MARKER);
		s.WriteUInt32(version);
		return s;
	}

	private static DataSerializer BeginRead(Stream stream, bool partial, int bufferSize, PlayerBase player)
	{
		DataSerializer s = new DataSerializer(stream, false, partial, bufferSize, player);
		s.dataFormatVersion = s.m_stream.GetStreamVersion();
		return s;
	}

	/// <summary>
	/// Every object read gets its AfterDeserialize, in reading order, once all are read.
	/// </summary>
	private void EndRead()
	{
		for (int i = 0; i < m_readObjects.Count; i++)
		{
			m_readObjects[i].AfterDeserialize(this);
		}
		m_stream.Close();
	}

	public static void Serialize(Stream stream, bool partial, int bufferSize, uint version, PlayerBase player, IDataContainer obj)
	{
		DataSerializer s = BeginWrite(stream, partial, bufferSize, version, player);
		s.WriteObject(obj);
		s.m_stream.Close();
	}

	public static void SerializeArray<T>(Stream stream, bool partial, int bufferSize, uint version, PlayerBase player, T[] array) where T : class, IDataContainer
	{
		DataSerializer s = BeginWrite(stream, partial, bufferSize, version, player);
		s.WriteObjectArray<T>(array);
		s.m_stream.Close();
	}

	/// <summary>
	/// Reads with the block size that metadata is written in.
	/// </summary>
	public static IDataContainer Deserialize(Stream stream, bool partial)
	{
		return Deserialize(stream, partial, 4096, null);
	}

	public static IDataContainer Deserialize(Stream stream, bool partial, int bufferSize, PlayerBase player)
	{
		DataSerializer s = BeginRead(stream, partial, bufferSize, player);
		IDataContainer result = s.ReadObject();
		s.EndRead();
		return result;
	}

	public static T[] DeserializeArray<T>(Stream stream, bool partial, int bufferSize, PlayerBase player) where T : class, IDataContainer
	{
		DataSerializer s = BeginRead(stream, partial, bufferSize, player);
		T[] result = s.ReadObjectArray<T>();
		s.EndRead();
		return result;
	}

	// ########## NUMBERS ##########

	private void WriteBytes(ulong value, int count)
	{
		for (int shift = (count - 1) * 8; shift >= 0; shift -= 8)
		{
			m_stream.WriteByte((byte)(value >> shift));
		}
	}

	private ulong ReadBytes(int count)
	{
		ulong value = 0;
		for (int i = 0; i < count; i++)
		{
			value = (value << 8) | (byte)m_stream.ReadByte();
		}
		return value;
	}

	private void WriteCount(uint value)
	{
		while (value >= 0x80)
		{
			m_stream.WriteByte((byte)(value | 0x80));
			value >>= 7;
		}
		m_stream.WriteByte((byte)value);
	}

	private uint ReadCount()
	{
		uint value = 0;
		for (int shift = 0; shift < 35; shift += 7)
		{
			int b = m_stream.ReadByte();
			value |= (uint)(b & 0x7F) << shift;
			if ((b & 0x80) == 0)
			{
				break;
			}
		}
		return value;
	}

	public void WriteBool(bool value)
	{
		m_stream.WriteByte((byte)(value ? 1 : 0));
	}

	public bool ReadBool()
	{
		return m_stream.ReadByte() != 0;
	}

	public void WriteInt8(int value)
	{
		WriteBytes((ulong)value, 1);
	}

	public int ReadInt8()
	{
		return (sbyte)ReadBytes(1);
	}

	public void WriteUInt8(uint value)
	{
		WriteBytes(value, 1);
	}

	public uint ReadUInt8()
	{
		return (uint)ReadBytes(1);
	}

	public void WriteInt16(int value)
	{
		WriteBytes((ulong)value, 2);
	}

	public int ReadInt16()
	{
		return (short)ReadBytes(2);
	}

	public void WriteUInt16(uint value)
	{
		WriteBytes(value, 2);
	}

	public uint ReadUInt16()
	{
		return (uint)ReadBytes(2);
	}

	public void WriteInt24(int value)
	{
		WriteBytes((ulong)value, 3);
	}

	public int ReadInt24()
	{
		return (int)ReadBytes(3) << 8 >> 8;
	}

	public void WriteUInt24(uint value)
	{
		WriteBytes(value, 3);
	}

	public uint ReadUInt24()
	{
		return (uint)ReadBytes(3);
	}

	public void WriteInt32(int value)
	{
		WriteBytes((ulong)value, 4);
	}

	public int ReadInt32()
	{
		return (int)ReadBytes(4);
	}

	public void WriteUInt32(uint value)
	{
		WriteBytes(value, 4);
	}

	public uint ReadUInt32()
	{
		return (uint)ReadBytes(4);
	}

	public void WriteLong64(long value)
	{
		WriteBytes((ulong)value, 8);
	}

	public long ReadLong64()
	{
		return (long)ReadBytes(8);
	}

	public void WriteDouble(double value)
	{
		WriteLong64(BitConverter.DoubleToInt64Bits(value));
	}

	public double ReadDouble()
	{
		return BitConverter.Int64BitsToDouble(ReadLong64());
	}

	// ########## STRINGS ##########

	/// <summary>
	/// Written out in full every time: the length plus one (0 for null), then UTF-8.
	/// </summary>
	public void WriteUniqueString(string value)
	{
		if (value == null)
		{
			WriteCount(0);
			return;
		}
		byte[] bytes = Encoding.UTF8.GetBytes(value);
		WriteCount((uint)bytes.Length + 1);
		for (int i = 0; i < bytes.Length; i++)
		{
			m_stream.WriteByte(bytes[i]);
		}
	}

	public string ReadUniqueString()
	{
		uint count = ReadCount();
		if (count == 0)
		{
			return null;
		}
		byte[] bytes = new byte[count - 1];
		for (int i = 0; i < bytes.Length; i++)
		{
			bytes[i] = (byte)m_stream.ReadByte();
		}
		return Encoding.UTF8.GetString(bytes);
	}

	/// <summary>
	/// For strings that repeat (prefab and type names): the first time as a new number and the
	/// string, after that the number alone; 0 is null.
	/// </summary>
	public void WriteSharedString(string value)
	{
		if (value == null)
		{
			WriteCount(0);
			return;
		}
		int index;
		if (m_writtenStrings.TryGetValue(value, out index))
		{
			WriteCount((uint)index);
			return;
		}
		index = m_writtenStrings.Count + 1;
		m_writtenStrings.Add(value, index);
		WriteCount((uint)index);
		WriteUniqueString(value);
	}

	public string ReadSharedString()
	{
		uint index = ReadCount();
		if (index == 0)
		{
			return null;
		}
		if (index <= m_readStrings.Count)
		{
			return m_readStrings[(int)index - 1];
		}
		if (index != m_readStrings.Count + 1)
		{
			throw new InvalidDataException("Shared string " + index + " out of order");
		}
		string value = ReadUniqueString();
		m_readStrings.Add(value);
		return value;
	}

	// ########## OBJECTS ##########

	public void WriteObject(IDataContainer obj)
	{
		if (obj == null)
		{
			WriteCount(0);
			return;
		}
		int index;
		if (m_writtenObjects.TryGetValue(obj, out index))
		{
			WriteCount((uint)index);
			return;
		}
		// Numbered before its fields are written, so a reference back to it from inside them
		// finds it.
		index = m_writtenObjects.Count + 1;
		m_writtenObjects.Add(obj, index);
		WriteCount((uint)index);
		WriteSharedString(obj.GetType().FullName);
		obj.Serialize(this);
	}

	public IDataContainer ReadObject()
	{
		uint index = ReadCount();
		if (index == 0)
		{
			return null;
		}
		if (index <= m_readObjects.Count)
		{
			return m_readObjects[(int)index - 1];
		}
		if (index != m_readObjects.Count + 1)
		{
			throw new InvalidDataException("Object " + index + " out of order");
		}
		Type type = FindType(ReadSharedString());
		IDataContainer obj = (IDataContainer)Activator.CreateInstance(type, true);
		m_readObjects.Add(obj);
		obj.Deserialize(this);
		return obj;
	}

	public T ReadObject<T>() where T : class, IDataContainer
	{
		return (T)ReadObject();
	}

	private static Type FindType(string name)
	{
		Type type;
		lock (s_types)
		{
			if (s_types.TryGetValue(name, out type))
			{
				return type;
			}
		}
		type = typeof(DataSerializer).Assembly.GetType(name);
		if (type == null)
		{
			foreach (System.Reflection.Assembly assembly in System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(DataSerializer).Assembly).Assemblies)
			{
				type = assembly.GetType(name);
				if (type != null)
				{
					break;
				}
			}
		}
		if (type == null)
		{
			type = Type.GetType(name);
		}
		if (type == null)
		{
			throw new InvalidDataException("Unknown type " + name);
		}
		lock (s_types)
		{
			s_types[name] = type;
		}
		return type;
	}

	// ########## ARRAYS ##########

	/// <summary>
	/// The element count plus one, 0 for a null array.
	/// </summary>
	private void WriteLength(Array array)
	{
		WriteCount(array == null ? 0 : (uint)array.Length + 1);
	}

	private int ReadLength()
	{
		return (int)ReadCount() - 1;
	}

	public void WriteObjectArray<T>(T[] array) where T : class, IDataContainer
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				WriteObject(array[i]);
			}
		}
	}

	public T[] ReadObjectArray<T>() where T : class, IDataContainer
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		T[] array = new T[length];
		for (int i = 0; i < length; i++)
		{
			array[i] = (T)ReadObject();
		}
		return array;
	}

	public void WriteInt32Array(int[] array)
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				WriteInt32(array[i]);
			}
		}
	}

	public int[] ReadInt32Array()
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		int[] array = new int[length];
		for (int i = 0; i < length; i++)
		{
			array[i] = ReadInt32();
		}
		return array;
	}

	public void WriteUInt32Array(uint[] array)
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				WriteUInt32(array[i]);
			}
		}
	}

	public uint[] ReadUInt32Array()
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		uint[] array = new uint[length];
		for (int i = 0; i < length; i++)
		{
			array[i] = ReadUInt32();
		}
		return array;
	}

	public void WriteLong64Array(long[] array)
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				WriteLong64(array[i]);
			}
		}
	}

	public long[] ReadLong64Array()
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		long[] array = new long[length];
		for (int i = 0; i < length; i++)
		{
			array[i] = ReadLong64();
		}
		return array;
	}

	public void WriteColor32Array(Color32[] array)
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				m_stream.WriteByte(array[i].r);
				m_stream.WriteByte(array[i].g);
				m_stream.WriteByte(array[i].b);
				m_stream.WriteByte(array[i].a);
			}
		}
	}

	public Color32[] ReadColor32Array()
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		Color32[] array = new Color32[length];
		for (int i = 0; i < length; i++)
		{
			byte r = (byte)m_stream.ReadByte();
			byte g = (byte)m_stream.ReadByte();
			byte b = (byte)m_stream.ReadByte();
			byte a = (byte)m_stream.ReadByte();
			array[i] = new Color32(r, g, b, a);
		}
		return array;
	}

	public void WriteUniqueStringArray(string[] array)
	{
		WriteLength(array);
		if (array != null)
		{
			for (int i = 0; i < array.Length; i++)
			{
				WriteUniqueString(array[i]);
			}
		}
	}

	public string[] ReadUniqueStringArray()
	{
		int length = ReadLength();
		if (length < 0)
		{
			return null;
		}
		string[] array = new string[length];
		for (int i = 0; i < length; i++)
		{
			array[i] = ReadUniqueString();
		}
		return array;
	}
}
