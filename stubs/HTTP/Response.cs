// Stand-in for the HTTP library's response (HTTP.Response): the status code and body that the
// server sent.
using System.Text;

namespace HTTP
{
	public class Response
	{
		private readonly int m_status;
		private readonly byte[] m_bytes;

		internal Response(int status, byte[] bytes)
		{
			m_status = status;
			m_bytes = bytes;
		}

		public int status
		{
			get { return m_status; }
		}

		public byte[] Bytes
		{
			get { return m_bytes; }
		}

		/// <summary>The body read as UTF-8.</summary>
		public string Text
		{
			get { return Encoding.UTF8.GetString(m_bytes); }
		}
	}
}
