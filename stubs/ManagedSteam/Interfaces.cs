// Stand-in for the platform client's interfaces that Steam hands out (apps, user, friends,
// matchmaking, cloud, stats). They answer as a client with no connection and no signed-in user:
// no app is owned, requests are not sent (false), queries find nothing, and the result and
// callback events never fire.
using System.Collections.Generic;
using ManagedSteam.CallbackStructures;
using ManagedSteam.SteamTypes;

#pragma warning disable 67 // no connection: no callback or result ever arrives

namespace ManagedSteam
{
	public sealed class Apps
	{
		internal Apps()
		{
		}

		/// <summary>Whether the user owns the app: the stand-in holds no licence, so never.</summary>
		public bool IsSubscribedApp(uint appID)
		{
			return false;
		}
	}

	public sealed class User
	{
		public event CallbackEvent<MicroTxnAuthorizationResponse> MicroTxnAuthorizationResponse;

		internal User()
		{
		}

		/// <summary>No user is signed in.</summary>
		public SteamID GetSteamID()
		{
			return SteamID.Invalid;
		}
	}

	public sealed class Friends
	{
		public event CallbackEvent<GameOverlayActivated> GameOverlayActivated;
		public event CallbackEvent<GameLobbyJoinRequested> GameLobbyJoinRequested;

		internal Friends()
		{
		}

		public string GetPersonaName()
		{
			return string.Empty;
		}

		// The overlay belongs to the client's process; without one nothing opens.
		public void ActivateGameOverlayToStore(AppID app)
		{
		}

		public void ActivateGameOverlayToWebPage(string url)
		{
		}

		public void ActivateGameOverlayInviteDialog(SteamID lobby)
		{
		}
	}

	public sealed class Matchmaking
	{
		public event ResultEvent<LobbyEnter> LobbyEnterResult;
		public event ResultEvent<LobbyCreated> LobbyCreatedResult;
		public event ResultEvent<LobbyMatchList> LobbyMatchListResult;
		public event CallbackEvent<LobbyKicked> LobbyKicked;
		public event CallbackEvent<LobbyDataUpdate> LobbyDataUpdate;

		internal Matchmaking()
		{
		}

		public bool CreateLobby(LobbyType type, int maxMembers)
		{
			return false;
		}

		public bool JoinLobby(SteamID lobby)
		{
			return false;
		}

		public void LeaveLobby(SteamID lobby)
		{
		}

		public bool RequestLobbyData(SteamID lobby)
		{
			return false;
		}

		/// <summary>No lobby data is known: empty, as for an unknown key.</summary>
		public string GetLobbyData(SteamID lobby, string key)
		{
			return string.Empty;
		}

		public bool SetLobbyData(SteamID lobby, string key, string value)
		{
			return false;
		}

		public bool SetLobbyType(SteamID lobby, LobbyType type)
		{
			return false;
		}

		// A filter applies to the next lobby list request, which is never sent.
		public void AddRequestLobbyListStringFilter(string key, string value, LobbyComparison comparison)
		{
		}

		public bool RequestLobbyList()
		{
			return false;
		}

		/// <summary>No lobby list was received, so every index is out of range.</summary>
		public SteamID GetLobbyByIndex(int index)
		{
			return SteamID.Invalid;
		}

		public bool InviteUserToLobby(SteamID lobby, SteamID user)
		{
			return false;
		}
	}

	public sealed class Cloud
	{
		public event ResultEvent<CloudFileShareResult> CloudFileShareResult;
		public event ResultEvent<CloudPublishFileResult> CloudPublishFileResult;
		public event ResultEvent<CloudUpdatePublishedFileResult> CloudUpdatePublishedFileResult;
		public event ResultEvent<CloudEnumerateUserPublishedFilesResult> CloudEnumerateUserPublishedFilesResult;
		public event ResultEvent<CloudEnumerateUserSubscribedFilesResult> CloudEnumerateUserSubscribedFilesResult;
		public event ResultEvent<CloudGetPublishedFileDetailsResult> CloudGetPublishedFileDetailsResult;
		public event ResultEvent<CloudDownloadUGCResult> CloudDownloadUGCResult;

		internal Cloud()
		{
		}

		// The user's cloud store is out of reach: it lists no file and every access fails.
		public int GetFileCount()
		{
			return 0;
		}

		public string GetFileNameAndSize(int index, out int size)
		{
			size = 0;
			return string.Empty;
		}

		public bool GetQuota(out int total, out int available)
		{
			total = 0;
			available = 0;
			return false;
		}

		public bool Persisted(string name)
		{
			return false;
		}

		public int GetSize(string name)
		{
			return 0;
		}

		/// <summary>The number of bytes read into buffer.</summary>
		public int Read(string name, byte[] buffer)
		{
			return 0;
		}

		public bool Write(string name, byte[] data)
		{
			return false;
		}

		public bool Delete(string name)
		{
			return false;
		}

		public bool Forget(string name)
		{
			return false;
		}

		public bool Share(string name)
		{
			return false;
		}

		public bool UGCDownload(UGCHandle handle)
		{
			return false;
		}

		public bool GetUGCDownloadProgress(UGCHandle handle, out int downloaded, out int total)
		{
			downloaded = 0;
			total = 0;
			return false;
		}

		/// <summary>The number of bytes read into buffer.</summary>
		public int UGCRead(UGCHandle handle, byte[] buffer)
		{
			return 0;
		}

		public bool PublishWorkshopFile(string file, string previewFile, AppID app, string title, string description, RemoteStoragePublishedFileVisibility visibility, List<string> tags, WorkshopFileType type)
		{
			return false;
		}

		/// <summary>A handle for the update calls below; 0, none, since no request is sent.</summary>
		public ulong CreatePublishedFileUpdateRequest(PublishedFileId file)
		{
			return 0uL;
		}

		public bool UpdatePublishedFileFile(ulong update, string file)
		{
			return false;
		}

		public bool UpdatePublishedFilePreviewFile(ulong update, string previewFile)
		{
			return false;
		}

		public bool UpdatePublishedFileTitle(ulong update, string title)
		{
			return false;
		}

		public bool UpdatePublishedFileDescription(ulong update, string description)
		{
			return false;
		}

		public bool UpdatePublishedFileVisibility(ulong update, RemoteStoragePublishedFileVisibility visibility)
		{
			return false;
		}

		public bool CommitPublishedFileUpdate(ulong update)
		{
			return false;
		}

		public bool EnumerateUserPublishedFiles(int startIndex)
		{
			return false;
		}

		public bool EnumerateUserSubscribedFiles(int startIndex)
		{
			return false;
		}

		public bool GetPublishedFileDetails(PublishedFileId file)
		{
			return false;
		}

		public bool SubscribePublishedFile(PublishedFileId file)
		{
			return false;
		}
	}

	public sealed class Stats
	{
		public event CallbackEvent<UserStatsReceived> UserStatsReceived;

		internal Stats()
		{
		}

		// No user's stats were received, so the stats calls fail.
		public bool RequestCurrentStats()
		{
			return false;
		}

		public bool GetAchievement(string name, out bool achieved)
		{
			achieved = false;
			return false;
		}

		public bool SetAchievement(string name)
		{
			return false;
		}

		public bool IndicateAchievementProgress(string name, uint progress, uint max)
		{
			return false;
		}

		public bool StoreStats()
		{
			return false;
		}
	}
}
