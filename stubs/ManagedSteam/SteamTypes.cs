// Stand-in for the platform client's value types (ManagedSteam.SteamTypes): ids, handles and the
// enums its calls take and its results carry. Plain values compared by their number.
namespace ManagedSteam.SteamTypes
{
	public struct SteamID
	{
		public static readonly SteamID Invalid = new SteamID(0uL);

		private readonly ulong m_value;

		public SteamID(ulong value)
		{
			m_value = value;
		}

		public ulong AsUInt64
		{
			get { return m_value; }
		}

		public static bool operator ==(SteamID a, SteamID b)
		{
			return a.m_value == b.m_value;
		}

		public static bool operator !=(SteamID a, SteamID b)
		{
			return a.m_value != b.m_value;
		}
	}

	public struct AppID
	{
		private readonly ulong m_value;

		public AppID(ulong value)
		{
			m_value = value;
		}

		public uint AsUInt32
		{
			get { return (uint)m_value; }
		}

		public ulong AsUInt64
		{
			get { return m_value; }
		}
	}

	public struct PublishedFileId
	{
		private readonly ulong m_value;

		public PublishedFileId(ulong value)
		{
			m_value = value;
		}

		public ulong AsUInt64
		{
			get { return m_value; }
		}
	}

	/// <summary>A file in the user-generated content store; used as a dictionary key.</summary>
	public struct UGCHandle
	{
		public static readonly UGCHandle Invalid = new UGCHandle(ulong.MaxValue);

		private readonly ulong m_value;

		private UGCHandle(ulong value)
		{
			m_value = value;
		}
	}

	// The values start at 1, so that a result nobody filled in never reads as a success.
	public enum Result
	{
		OK = 1,
	}

	public enum ChatRoomEnterResponse
	{
		Success = 1,
	}

	public enum LobbyType
	{
		Private,
		FriendsOnly,
		Public,
	}

	public enum LobbyComparison
	{
		Equal,
	}

	/// <summary>Cast from the sharing dialog's visibility choice (0 to 2).</summary>
	public enum RemoteStoragePublishedFileVisibility
	{
	}

	public enum WorkshopFileType
	{
		Community,
	}
}
