// Stand-in for the engine's NetworkPlayer: one peer of a legacy-networking session (the server is
// index 0, clients are numbered from 1 by the server in the order they join).
namespace UnityEngine
{
	public struct NetworkPlayer
	{
		internal int m_index;
		internal string m_ipAddress;
		internal int m_port;
		internal string m_guid;

		internal NetworkPlayer(int index, string ipAddress, int port, string guid)
		{
			m_index = index;
			m_ipAddress = ipAddress;
			m_port = port;
			m_guid = guid;
		}

		public string ipAddress
		{
			get { return m_ipAddress ?? string.Empty; }
		}

		public string guid
		{
			get { return m_guid ?? string.Empty; }
		}

		public static bool operator ==(NetworkPlayer lhs, NetworkPlayer rhs)
		{
			return lhs.m_index == rhs.m_index;
		}

		public static bool operator !=(NetworkPlayer lhs, NetworkPlayer rhs)
		{
			return lhs.m_index != rhs.m_index;
		}

		public override bool Equals(object other)
		{
			return other is NetworkPlayer && ((NetworkPlayer)other).m_index == m_index;
		}

		public override int GetHashCode()
		{
			return m_index;
		}
	}
}
