// Stand-in for the engine's TextAsset: the bytes of a text or binary file shipped with the game.
using System.Text;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		private byte[] m_bytes;

		internal TextAsset(byte[] bytes)
		{
			m_bytes = bytes ?? new byte[0];
		}

		/// <summary>A blank placeholder: empty.</summary>
		internal TextAsset()
			: this(new byte[0])
		{
		}

		public byte[] bytes
		{
			get { return (byte[])m_bytes.Clone(); }
		}
	}
}
