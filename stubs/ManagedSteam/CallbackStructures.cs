// Stand-in for the platform client's callback and call-result structures
// (ManagedSteam.CallbackStructures): what its events hand to the game. The stand-in has no
// connection, so none is ever made; they hold the fields the game reads.
using ManagedSteam.SteamTypes;

namespace ManagedSteam.CallbackStructures
{
	public sealed class UserStatsReceived
	{
		public Result Result { get; internal set; }
	}

	public sealed class GameOverlayActivated
	{
		public bool Active { get; internal set; }
	}

	public sealed class GameLobbyJoinRequested
	{
		public SteamID LobbyID { get; internal set; }
	}

	public sealed class MicroTxnAuthorizationResponse
	{
		public uint AppID { get; internal set; }
		public ulong OrderID { get; internal set; }
		public byte Authorized { get; internal set; }
	}

	public sealed class LobbyEnter
	{
		public SteamID SteamIDLobby { get; internal set; }
		public ChatRoomEnterResponse ChatRoomEnterResponse { get; internal set; }
	}

	public sealed class LobbyCreated
	{
		public Result Result { get; internal set; }
		public SteamID SteamIDLobby { get; internal set; }
	}

	public sealed class LobbyMatchList
	{
		public int LobbiesMatching { get; internal set; }
	}

	public sealed class LobbyDataUpdate
	{
		public SteamID SteamIDLobby { get; internal set; }
		public bool Success { get; internal set; }
	}

	public sealed class LobbyKicked
	{
	}

	public sealed class CloudFileShareResult
	{
		public Result Result { get; internal set; }
		public UGCHandle Handle { get; internal set; }
	}

	public sealed class CloudPublishFileResult
	{
		public Result Result { get; internal set; }
		public PublishedFileId PublishedFileId { get; internal set; }
	}

	public sealed class CloudUpdatePublishedFileResult
	{
		public Result Result { get; internal set; }
		public PublishedFileId PublishedFileId { get; internal set; }
	}

	public sealed class CloudEnumerateUserPublishedFilesResult
	{
		public Result Result { get; internal set; }
		public int ResultsReturned { get; internal set; }
		public int TotalResultCount { get; internal set; }
		public PublishedFileId[] PublishedFileId { get; internal set; }
	}

	public sealed class CloudEnumerateUserSubscribedFilesResult
	{
		public Result Result { get; internal set; }
		public int ResultsReturned { get; internal set; }
		public int TotalResultCount { get; internal set; }
		public PublishedFileId[] PublishedFileId { get; internal set; }
	}

	public sealed class CloudGetPublishedFileDetailsResult
	{
		public Result Result { get; internal set; }
		public PublishedFileId PublishedFileId { get; internal set; }
		public SteamID SteamIDOwner { get; internal set; }
		public UGCHandle File { get; internal set; }
		public string FileName { get; internal set; }
		public string Title { get; internal set; }
		public string Description { get; internal set; }
		public string Tags { get; internal set; }
		public RemoteStoragePublishedFileVisibility Visibility { get; internal set; }
	}

	public sealed class CloudDownloadUGCResult
	{
		public Result Result { get; internal set; }
		public UGCHandle Handle { get; internal set; }
		public int Size { get; internal set; }
	}
}
