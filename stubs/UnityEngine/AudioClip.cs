// Stand-in for the engine's AudioClip: a sound's length, no samples (audio is silent). A clip read
// from a .wav or an .ogg file takes its length from the file; any other clip is empty.
using System;
using System.IO;

namespace UnityEngine
{
	public sealed class AudioClip : Object
	{
		private float m_length;

		/// <summary>A blank placeholder: empty.</summary>
		internal AudioClip()
		{
		}

		internal AudioClip(string name, float length)
		{
			this.name = name;
			m_length = length;
		}

		public float length
		{
			get { return m_length; }
		}

		/// <summary>The length of a RIFF/WAVE file's sound: its data size over its byte rate.</summary>
		internal static float WavLength(byte[] data)
		{
			if (data == null || data.Length < 12 || data[0] != 'R' || data[1] != 'I' || data[2] != 'F' || data[3] != 'F')
				return 0f;
			int byteRate = 0;
			int pos = 12;
			while (pos + 8 <= data.Length)
			{
				string id = System.Text.Encoding.ASCII.GetString(data, pos, 4);
				int size = BitConverter.ToInt32(data, pos + 4);
				if (id == "fmt " && pos + 20 <= data.Length)
					byteRate = BitConverter.ToInt32(data, pos + 16);
				else if (id == "data")
					return byteRate > 0 ? (float)Math.Min(size, data.Length - pos - 8) / byteRate : 0f;
				if (size < 0)
					break;
				pos += 8 + size + (size & 1);
			}
			return 0f;
		}

		/// <summary>The length of an Ogg Vorbis file's sound: the last page's granule position (its
		/// sample count) over the rate in the first page's identification header.</summary>
		internal static float OggLength(byte[] data)
		{
			if (data == null || data.Length < 28 || data[0] != 'O' || data[1] != 'g' || data[2] != 'g' || data[3] != 'S' || 27 + data[26] + 16 > data.Length)
				return 0f;
			int rate = BitConverter.ToInt32(data, 27 + data[26] + 12);
			for (int pos = data.Length - 27; pos >= 0; pos--)
			{
				if (data[pos] == 'O' && data[pos + 1] == 'g' && data[pos + 2] == 'g' && data[pos + 3] == 'S')
					return rate > 0 ? (float)BitConverter.ToInt64(data, pos + 6) / rate : 0f;
			}
			return 0f;
		}
	}
}
