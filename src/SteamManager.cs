/*
 * Wraps the Steamworks API for the game. Awake initializes it, attaches handlers to its callback
 * events and marks the manager Ready or Failed; Update then drives it each frame until Cleanup
 * releases it. Lobby calls send requests whose outcome arrives later in LobbyEnterResult or
 * LobbyCreatedResult, and m_leaveLobby covers a leave issued while such a request is pending.
 * Workshop data flows from RefreshWorkshopFiles through paged enumeration of published files, then
 * subscribed files, into a queue that fetches details one at a time and fills PublishedFiles and
 * SubscriptedFiles. Publishing parks an entry under key 0 and moves its m_publishState through the
 * share, publish and update results until the entry is rekeyed by its published id.
 */
using System.Collections;
using System.Collections.Generic;
using ManagedSteam;
using ManagedSteam.SteamTypes;
using ManagedSteam.CallbackStructures;
using ManagedSteam.Exceptions;
using UnityEngine;
using System;

public class SteamManager : Singleton<SteamManager>
{
	/// <summary>
	/// Last status message written by Awake; it is only logged.
	/// </summary>
	private string m_status;
	/// <summary>
	/// Set by LeaveLobby and cleared by JoinLobby and CreateLobby. The enter and created results
	/// check it, so a lobby entered after a leave request is left at once.
	/// </summary>
	private bool m_leaveLobby;
	/// <summary>
	/// Held between CreateLobby and LobbyCreatedResult, where it is applied to the new lobby.
	/// </summary>
	private LobbyType m_lobbyType;
	/// <summary>
	/// Flattened key/value pairs held between CreateLobby and LobbyCreatedResult.
	/// </summary>
	private string[] m_lobbyData;
	/// <summary>
	/// Lobby from an invite or the +connect_lobby argument whose data has been requested but not
	/// yet received; Invalid when none is pending.
	/// </summary>
	private SteamID m_inviteLobbyTmp;
	/// <summary>
	/// Paging offset: each enumeration result advances it by ResultsReturned, and the next page
	/// request starts there.
	/// </summary>
	private int m_publishedFilesEnumIndex;
	private int m_subscriptedFilesEnumIndex;
	/// <summary>
	/// Published file ids waiting for details. The head is the request currently in flight, so only
	/// one detail request runs at a time.
	/// </summary>
	private Queue<ulong> m_workshopDetailQueue;

    /// <summary>
    /// Null after a failed initialization or after Cleanup, so code that can run then must check
    /// it, as Update and Cleanup do.
    /// </summary>
    public Steam SteamInterface
    {
        get;
        private set;
    }
	/// <summary>
	/// Set when initialization throws, when Steam is unavailable or when the subscription check
	/// fails. Ready is set only on the success branch of that check, so the two are never both
	/// true.
	/// </summary>
	public bool Failed
	{
		get;
		private set;
	}
	public bool Ready
	{
		get;
		private set;
	}
	public SteamID LobbyID
	{
		get;
		private set;
	}
	/// <summary>
	/// Lobby this client last created. Unlike LobbyID it is not cleared on leave, and
	/// LobbyMatchListResult drops it from search results.
	/// </summary>
	public SteamID myLobbyID
	{
		get;
		private set;
	}
	public SteamID[] Lobbies
	{
		get;
		private set;
	}
	/// <summary>
	/// Lobby whose "address" data arrived after an invite. It is publicly settable, unlike the
	/// other properties.
	/// </summary>
	public SteamID InviteAccepted
	{
		get;
		set;
	}
	/// <summary>
	/// Entries owned by other users, keyed by published file id.
	/// </summary>
	public Dictionary<ulong, WorkshopFile> SubscriptedFiles
	{
		get;
		private set;
	}
	/// <summary>
	/// Entries owned by this user, keyed by published file id. Key 0 holds the single entry
	/// currently being shared, published or updated.
	/// </summary>
	public Dictionary<ulong, WorkshopFile> PublishedFiles
	{
		get;
		private set;
	}
	/// <summary>
	/// Download sizes keyed by UGC handle, written only when a download succeeds.
	/// </summary>
	public Dictionary<UGCHandle, int> FileSizes
	{
		get;
		private set;
	}
	/// <summary>
	/// Incremented after each add or change to a workshop entry.
	/// </summary>
	public int WorkshopChangeCount
	{
		get;
		private set;
	}

	private void Awake()
	{
		bool bFailed = false;
		// Each of the four catch blocks logs and sets bFailed; any other exception type propagates
		// out of Awake.
		try
		{
            SteamInterface = Steam.Initialize();
		}
		catch (AlreadyLoadedException ex)
		{
			this.m_status = "The native dll is already loaded, this should not happen if ReleaseManagedResources is used and Steam.Initialize() is only called once.";
			AllaNia.Error(LogLevel.Core, this.m_status);
			AllaNia.Error(LogLevel.Core, ex.Message + "\n" + ex.StackTrace);
			bFailed = true;
		}
		catch (SteamInitializeFailedException ex2)
		{
			this.m_status = "Could not initialize the native Steamworks API. This is usually caused by a missing steam_appid.txt file or if the Steam client is not running.";
			AllaNia.Error(LogLevel.Core, this.m_status);
			AllaNia.Error(LogLevel.Core, ex2.Message + "\n" + ex2.StackTrace);
			bFailed = true;
		}
		catch (SteamInterfaceInitializeFailedException ex3)
		{
			this.m_status = "Could not initialize the wanted versions of the Steamworks API. Make sure that you have the correct Steamworks SDK version. See the documentation for more info.";
			AllaNia.Error(LogLevel.Core, this.m_status);
			AllaNia.Error(LogLevel.Core, ex3.Message + "\n" + ex3.StackTrace);
			bFailed = true;
		}
		catch (DllNotFoundException ex4)
		{
			this.m_status = "Could not load a dll file. Make sure that the steam_api.dll/libsteam_api.dylib file is placed at the correct location. See the documentation for more info.";
			AllaNia.Error(LogLevel.Core, this.m_status);
			AllaNia.Error(LogLevel.Core, ex4.Message + "\n" + ex4.StackTrace);
			bFailed = true;
		}
		// Runs on every path, so the ids start Invalid and the collections exist even when Steam
		// failed to start.
		this.LobbyID = SteamID.Invalid;
		this.myLobbyID = SteamID.Invalid;
		this.InviteAccepted = SteamID.Invalid;
		this.m_inviteLobbyTmp = SteamID.Invalid;
		this.SubscriptedFiles = new Dictionary<ulong, WorkshopFile>();
		this.PublishedFiles = new Dictionary<ulong, WorkshopFile>();
		this.m_workshopDetailQueue = new Queue<ulong>();
		this.FileSizes = new Dictionary<UGCHandle, int>();
		// The failure path still ensures the other singletons, so they are created with or without
		// Steam.
		if (bFailed)
		{
			this.SteamInterface = null;
			this.Failed = true;
			InitializeSingletons();
		}
		else
		{
			this.m_status = "Steamworks initialized and ready to use.";
			AllaNia.Log(LogLevel.Core, this.m_status);
			// The exception and overlay handlers are attached before the availability check; the
			// rest are attached only when Steam is available.
			this.SteamInterface.ExceptionThrown += new Steam.ExceptionDelegate(this.ExceptionThrown);
			this.SteamInterface.Friends.GameOverlayActivated += new CallbackEvent<GameOverlayActivated>(this.OverlayToggle);
			if (this.SteamInterface.IsAvailable)
			{
				this.SteamInterface.Stats.UserStatsReceived += new CallbackEvent<UserStatsReceived>(this.UserStatsReceived);
				this.SteamInterface.Matchmaking.LobbyEnterResult += new ResultEvent<LobbyEnter>(this.LobbyEnterResult);
				this.SteamInterface.Matchmaking.LobbyKicked += new CallbackEvent<LobbyKicked>(this.LobbyKicked);
				this.SteamInterface.Matchmaking.LobbyCreatedResult += new ResultEvent<LobbyCreated>(this.LobbyCreatedResult);
				this.SteamInterface.Matchmaking.LobbyMatchListResult += new ResultEvent<LobbyMatchList>(this.LobbyMatchListResult);
				this.SteamInterface.Matchmaking.LobbyDataUpdate += new CallbackEvent<LobbyDataUpdate>(this.LobbyDataUpdate);
				this.SteamInterface.Friends.GameLobbyJoinRequested += new CallbackEvent<GameLobbyJoinRequested>(this.GameLobbyJoinRequested);
				this.SteamInterface.User.MicroTxnAuthorizationResponse += new CallbackEvent<MicroTxnAuthorizationResponse>(this.MicroTxnAuthorizationResponse);
				this.SteamInterface.Cloud.CloudFileShareResult += new ResultEvent<CloudFileShareResult>(this.CloudFileShareResult);
				this.SteamInterface.Cloud.CloudPublishFileResult += new ResultEvent<CloudPublishFileResult>(this.CloudPublishFileResult);
				this.SteamInterface.Cloud.CloudUpdatePublishedFileResult += new ResultEvent<CloudUpdatePublishedFileResult>(this.CloudUpdatePublishedFileResult);
				this.SteamInterface.Cloud.CloudEnumerateUserPublishedFilesResult += new ResultEvent<CloudEnumerateUserPublishedFilesResult>(this.CloudEnumerateUserPublishedFilesResult);
				this.SteamInterface.Cloud.CloudEnumerateUserSubscribedFilesResult += new ResultEvent<CloudEnumerateUserSubscribedFilesResult>(this.CloudEnumerateUserSubscribedFilesResult);
				this.SteamInterface.Cloud.CloudGetPublishedFileDetailsResult += new ResultEvent<CloudGetPublishedFileDetailsResult>(this.CloudGetPublishedFileDetailsResult);
				this.SteamInterface.Cloud.CloudDownloadUGCResult += new ResultEvent<CloudDownloadUGCResult>(this.CloudDownloadUGCResult);
				
				// On the available path, the singletons are ensured after the handlers are
				// attached and before stats are requested.
				InitializeSingletons();
				
				// Ready only when the user is subscribed to this hard-coded app id; otherwise
				// Failed. Stats are requested in both cases.
				if (this.SteamInterface.Apps.IsSubscribedApp(225420u))
				{
					this.Ready = true;
				}
				else
				{
					this.Failed = true;
				}
				// UserStatsReceived continues startup from here: achievements, the command-line
				// lobby and the workshop refresh.
				this.SteamInterface.Stats.RequestCurrentStats();
			}
			else
			{
				AllaNia.Error(LogLevel.Core, "Steam not available!");
				this.Failed = true;
				InitializeSingletons();
			}
		}
	}
	public void JoinLobby(SteamID id)
	{
		// An Invalid id is ignored. The current lobby is left first because only one LobbyID is
		// tracked, and LobbyID stays Invalid until LobbyEnterResult reports success.
		if (id == SteamID.Invalid)
		{
			return;
		}
		AllaNia.Log(LogLevel.Core, "Joining steam lobby...");
		if (this.LobbyID != SteamID.Invalid)
		{
			this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
			this.LobbyID = SteamID.Invalid;
		}
		// Clears any pending leave so the coming enter result keeps the lobby.
		this.m_leaveLobby = false;
		this.SteamInterface.Matchmaking.JoinLobby(id);
	}
	/// <summary>
	/// data must hold an even number of entries, as key, value, key, value; LobbyCreatedResult
	/// reads them two at a time, so an odd length reads past the end.
	/// </summary>
	public void CreateLobby(LobbyType type, int numPlayers, string[] data)
	{
		AllaNia.Log(LogLevel.Core, "Creating steam lobby...");
		if (this.LobbyID != SteamID.Invalid)
		{
			this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
			this.LobbyID = SteamID.Invalid;
		}
		this.m_leaveLobby = false;
		this.m_lobbyType = type;
		this.m_lobbyData = data;
		// The lobby is always created Private; the requested type is applied in LobbyCreatedResult
		// after the data is set.
		this.SteamInterface.Matchmaking.CreateLobby(LobbyType.Private, numPlayers);
	}
	public void LeaveLobby()
	{
		// Set even when no lobby is current, so a join or create still pending is left as soon as
		// its result arrives.
		this.m_leaveLobby = true;
		if (this.LobbyID != SteamID.Invalid)
		{
			this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
			this.LobbyID = SteamID.Invalid;
			AllaNia.Log(LogLevel.Core, "Leaving steam lobby");
		}
	}
	public void RefreshWorkshopFiles()
	{
		// Restarts the enumeration chain at offset 0; subscribed files are enumerated only after
		// all published pages arrive. Existing dictionary entries are not cleared.
		this.m_publishedFilesEnumIndex = 0;
		this.SteamInterface.Cloud.EnumerateUserPublishedFiles(0);
	}
	public void PublishFile(string sourceFile, WorkshopFile file)
	{
        // The entry is parked under key 0, replacing any entry already there, and its state steers
        // CloudFileShareResult: 0 means the main-file share is awaited. A ShareFile failure sets
        // -1 at once.
        if (!Singleton<CloudManager>.instance.ShareFile(sourceFile, file.m_file))
		{
			file.m_publishState = -1;
		}
        this.PublishedFiles[0uL] = file;
		this.WorkshopChangeCount++;
	}
    public void UpdatePublishedFile(string sourceFile, ulong publishID, string name, string desc, RemoteStoragePublishedFileVisibility visibility)
	{
		WorkshopFile value;
		// An unknown publishID does nothing. WorkshopFile is a struct, so value is a copy; the
		// edits take effect only when it is stored back under key 0.
		if (this.PublishedFiles.TryGetValue(publishID, out value))
		{
			value.m_name = name;
			value.m_desc = desc;
			value.m_visibility = visibility;
            if (!Singleton<CloudManager>.instance.ShareFile(sourceFile, value.m_file))
			{
				value.m_publishState = -1;
			}
			else
			{
				// State 0 makes the next share result treat this as the main-file share, as for a
				// new publish.
				value.m_publishState = 0;
			}
			// A nonzero m_publishID makes CloudFileShareResult call UpdatePublishedFile instead of
			// PublishFile.
			value.m_publishID = publishID;
			// The entry moves from its real key to slot 0 during the update;
			// CloudUpdatePublishedFileResult keys it by the returned id again.
			this.PublishedFiles.Remove(publishID);
			this.PublishedFiles[0uL] = value;
			this.WorkshopChangeCount++;
		}
	}
	
	private void CloudDownloadUGCResult(CloudDownloadUGCResult result, bool ioFailure)
	{
		// Only successful downloads record a size; failures leave FileSizes unchanged.
		if (result.Result == Result.OK)
		{
			this.FileSizes[result.Handle] = result.Size;
		}
	}
	private void CloudGetPublishedFileDetailsResult(CloudGetPublishedFileDetailsResult result, bool ioFailure)
	{
		// Runs once per detail request. The queue is advanced on success and on failure, so one
		// bad item does not stall the rest.
		WorkshopFile value = default(WorkshopFile);
		if (result.Result == Result.OK)
		{
			value.m_name = result.Title;
			value.m_desc = result.Description;
			value.m_handle = result.File;
			// The cloud file name is unescaped and placed under persistentDataPath. The preview
			// sits in the same directory and is named after the tags: file ".../maps/a.dat" with
			// tags "city" gives ".../maps/city.png".
			value.m_file = Application.persistentDataPath + "/" + CloudManager.UnescapeString(result.FileName);
			value.m_previewFile = System.IO.Path.GetDirectoryName(value.m_file) + "/" + result.Tags + ".png";
			value.m_tags = result.Tags;
			// 3 is the state the publish and update results set on success.
			value.m_publishState = 3;
			value.m_visibility = result.Visibility;
			value.m_publishID = 0uL;
			// Both paths must resolve inside persistentDataPath, so a name containing ".." that
			// climbs out is logged and skipped, not stored or downloaded.
			if (IsInsidePersistentDataPath(value.m_file) && IsInsidePersistentDataPath(value.m_previewFile))
			{
				// Files this user owns go to PublishedFiles; all others go to SubscriptedFiles.
				if (result.SteamIDOwner == this.SteamInterface.User.GetSteamID())
				{
					this.PublishedFiles[result.PublishedFileId.AsUInt64] = value;
				}
				else
				{
					this.SubscriptedFiles[result.PublishedFileId.AsUInt64] = value;
				}
				this.SteamInterface.Cloud.UGCDownload(result.File);
				this.WorkshopChangeCount++;
			}
			else
			{
				AllaNia.Warn(LogLevel.Core, "Workshop file path outside data folder: " + result.PublishedFileId.AsUInt64.ToString());
			}
		}
		
		// The head is the item this result answers: dequeue it, then request the next. An empty
		// queue means a result came without a queued request, which is only logged.
		if (this.m_workshopDetailQueue.Count > 0)
		{
			this.m_workshopDetailQueue.Dequeue();
			if (this.m_workshopDetailQueue.Count > 0)
			{
				ulong i = this.m_workshopDetailQueue.Peek();
				this.SteamInterface.Cloud.GetPublishedFileDetails(new PublishedFileId(i));
			}
		}
		else
		{
			AllaNia.Warn(LogLevel.Core, "Detail queue count == zero");
		}
	}
	private static bool IsInsidePersistentDataPath(string path)
	{
		try
		{
			// The base gets exactly one trailing separator, so a sibling such as "/data/app2/x"
			// does not match base "/data/app/". For example, "/data/app/../x" resolves to
			// "/data/x" and returns false.
			string basePath = System.IO.Path.GetFullPath(Application.persistentDataPath).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
			string fullPath = System.IO.Path.GetFullPath(path);
			// The comparison is ordinal, so case differences count.
			return fullPath.StartsWith(basePath, StringComparison.Ordinal);
		}
		catch (Exception)
		{
			// Any exception from GetFullPath, such as invalid path characters, counts as outside.
			return false;
		}
	}
	private void CloudEnumerateUserPublishedFilesResult(CloudEnumerateUserPublishedFilesResult result, bool ioFailure)
	{
		// A failed result ends the chain, and subscribed files are then not enumerated.
		if (result.Result == Result.OK)
		{
			int resultsReturned = result.ResultsReturned;
			for (int i = 0; i < resultsReturned; i++)
			{
				// The first id that finds the queue empty starts the detail requests; later ids
				// wait for CloudGetPublishedFileDetailsResult to reach them.
				this.m_workshopDetailQueue.Enqueue(result.PublishedFileId[i].AsUInt64);
				if (this.m_workshopDetailQueue.Count == 1)
				{
					this.SteamInterface.Cloud.GetPublishedFileDetails(result.PublishedFileId[i]);
				}
			}
			this.m_publishedFilesEnumIndex += resultsReturned;
			// With a total of 120 returned as 50, 50 and 20, the offset goes 50, 100, 120; at 120
			// the subscribed enumeration starts from 0.
			if (this.m_publishedFilesEnumIndex >= result.TotalResultCount)
			{
				this.m_subscriptedFilesEnumIndex = 0;
				this.SteamInterface.Cloud.EnumerateUserSubscribedFiles(0);
			}
			else
			{
				this.SteamInterface.Cloud.EnumerateUserPublishedFiles(this.m_publishedFilesEnumIndex);
			}
		}
	}
	private void CloudEnumerateUserSubscribedFilesResult(CloudEnumerateUserSubscribedFilesResult result, bool ioFailure)
	{
		if (result.Result == Result.OK)
		{
			int resultsReturned = result.ResultsReturned;
			for (int i = 0; i < resultsReturned; i++)
			{
				// Queued the same way as published ids, so both lists share one serial detail
				// chain.
				this.m_workshopDetailQueue.Enqueue(result.PublishedFileId[i].AsUInt64);
				if (this.m_workshopDetailQueue.Count == 1)
				{
					this.SteamInterface.Cloud.GetPublishedFileDetails(result.PublishedFileId[i]);
				}
			}
			this.m_subscriptedFilesEnumIndex += resultsReturned;
			// Enumeration stops once the offset reaches the total, or on a failed result.
			if (this.m_subscriptedFilesEnumIndex < result.TotalResultCount)
			{
				this.SteamInterface.Cloud.EnumerateUserSubscribedFiles(this.m_subscriptedFilesEnumIndex);
			}
		}
	}
	private void CloudFileShareResult(CloudFileShareResult share, bool ioFailure)
	{
		AllaNia.Log(LogLevel.Core, "File share result: " + share.Result.ToString());
		WorkshopFile value;
		// Only the entry in slot 0 is handled; a share result with no such entry is only logged.
		if (this.PublishedFiles.TryGetValue(0uL, out value))
		{
			// State 0 means the main-file share finished. Its handle is kept, and on success the
			// preview from the game's Data/Workshop folder, named by the tags, is shared to
			// m_previewFile with state 1.
			if (value.m_publishState == 0)
			{
				value.m_handle = share.Handle;
				if (share.Result == Result.OK)
				{
					value.m_publishState = 1;
                    string sourceFile = Application.dataPath + "/Data/Workshop/" + value.m_tags + ".png";
                    if (!Singleton<CloudManager>.instance.ShareFile(sourceFile, value.m_previewFile))
					{
						value.m_publishState = -1;
					}
				}
				else
				{
					value.m_publishState = -1;
				}
			}
			else if (share.Result == Result.OK)
			{
				value.m_publishState = 2;
				if (value.m_publishID != 0uL)
				{
                    if (!Singleton<CloudManager>.instance.UpdatePublishedFile(value.m_publishID, value.m_file, value.m_previewFile, value.m_name, value.m_desc, value.m_visibility))
					{
						value.m_publishState = -2;
					}
				}
				else if (!Singleton<CloudManager>.instance.PublishFile(value.m_file, value.m_previewFile, value.m_name, value.m_desc, value.m_visibility, value.m_tags))
				{
					value.m_publishState = -2;
				}
			}
			else
			{
				value.m_publishState = -1;
			}
			// Writes the modified struct copy back; without this the state change would be lost.
			this.PublishedFiles[0uL] = value;
			this.WorkshopChangeCount++;
		}
	}
	private void CloudPublishFileResult(CloudPublishFileResult publish, bool ioFailure)
	{
		AllaNia.Log(LogLevel.Core, "File publish result: " + publish.Result.ToString());
		WorkshopFile value;
		if (this.PublishedFiles.TryGetValue(0uL, out value))
		{
			// Whatever the result, the entry leaves slot 0 and is keyed by the returned id, with
			// state 3 or -2. Add throws if that id is already a key.
			value.m_publishState = ((publish.Result == Result.OK) ? 3 : -2);
			this.PublishedFiles.Remove(0uL);
			this.PublishedFiles.Add(publish.PublishedFileId.AsUInt64, value);
			// Cloud names come from removing persistentDataPath and one separator, then escaping.
			// This assumes both paths start with persistentDataPath. The cloud copies are deleted
			// whether the publish succeeded or not.
			string text = CloudManager.EscapeString(value.m_file.Substring(Application.persistentDataPath.Length + 1));
			string text2 = CloudManager.EscapeString(value.m_previewFile.Substring(Application.persistentDataPath.Length + 1));
			this.SteamInterface.Cloud.Delete(text);
			this.SteamInterface.Cloud.Delete(text2);
			// On success the file is subscribed and downloaded by the handle saved in the share
			// step.
			if (publish.Result == Result.OK)
			{
				this.SteamInterface.Cloud.SubscribePublishedFile(publish.PublishedFileId);
				this.SteamInterface.Cloud.UGCDownload(value.m_handle);
			}
			this.WorkshopChangeCount++;
		}
	}
	private void CloudUpdatePublishedFileResult(CloudUpdatePublishedFileResult publish, bool ioFailure)
	{
		AllaNia.Log(LogLevel.Core, "File update result: " + publish.Result.ToString());
		WorkshopFile value;
		if (this.PublishedFiles.TryGetValue(0uL, out value))
		{
			// Same steps as the publish result; for an update the returned id normally matches the
			// original key.
			value.m_publishState = ((publish.Result == Result.OK) ? 3 : -2);
			this.PublishedFiles.Remove(0uL);
			this.PublishedFiles.Add(publish.PublishedFileId.AsUInt64, value);
			string text = CloudManager.EscapeString(value.m_file.Substring(Application.persistentDataPath.Length + 1));
			string text2 = CloudManager.EscapeString(value.m_previewFile.Substring(Application.persistentDataPath.Length + 1));
			this.SteamInterface.Cloud.Delete(text);
			this.SteamInterface.Cloud.Delete(text2);
			if (publish.Result == Result.OK)
			{
				this.SteamInterface.Cloud.SubscribePublishedFile(publish.PublishedFileId);
				this.SteamInterface.Cloud.UGCDownload(value.m_handle);
			}
			this.WorkshopChangeCount++;
		}
	}
	private void MicroTxnAuthorizationResponse(MicroTxnAuthorizationResponse response)
	{
		// Any nonzero Authorized value counts as approved.
		PigsManager.instance.FinalizeOrder(response.AppID, response.OrderID, response.Authorized != 0);
	}
	private	void GameLobbyJoinRequested(GameLobbyJoinRequested request)
	{
		AllaNia.Log(LogLevel.Core, "Requested to join lobby (ingame): " + request.LobbyID.AsUInt64.ToString());
		// This only records the lobby and requests its data; InviteAccepted is set later in
		// LobbyDataUpdate. A second request before the data arrives replaces the pending id.
		this.m_inviteLobbyTmp = request.LobbyID;
		SteamManager.instance.SteamInterface.Matchmaking.RequestLobbyData(this.m_inviteLobbyTmp);
	}
	private void LobbyDataUpdate(LobbyDataUpdate update)
	{
		// Updates for other lobbies and failed updates are ignored. A lobby without a non-empty
		// "address" stays pending until a later update supplies one.
		if (update.SteamIDLobby == this.m_inviteLobbyTmp && update.Success)
		{
			string lobbyData = SteamManager.instance.SteamInterface.Matchmaking.GetLobbyData(this.m_inviteLobbyTmp, "address");
			if (lobbyData != null && lobbyData != string.Empty)
			{
				AllaNia.Log(LogLevel.Core, "Lobby address received");
				this.InviteAccepted = this.m_inviteLobbyTmp;
				this.m_inviteLobbyTmp = SteamID.Invalid;
			}
		}
	}
	private void LobbyMatchListResult(LobbyMatchList list, bool ioFailure)
	{
		// Two passes: the first counts lobbies other than myLobbyID to size the array, the second
		// fills it. With 5 matches including the own lobby, the array holds 4 entries, while the
		// log still reports 5.
		uint num = 0u;
		for (int i = 0; i < list.LobbiesMatching; i++)
		{
			if (this.SteamInterface.Matchmaking.GetLobbyByIndex(i) != this.myLobbyID)
			{
				num += 1u;
			}
		}
		SteamID[] array = new SteamID[num];
		num = 0u;
		for (int j = 0; j < list.LobbiesMatching; j++)
		{
			SteamID lobbyByIndex = this.SteamInterface.Matchmaking.GetLobbyByIndex(j);
			if (lobbyByIndex != this.myLobbyID)
			{
				array[num++] = lobbyByIndex;
				if (num == array.Length)
				{
					break;
				}
			}
		}
		this.Lobbies = array;
		AllaNia.Log(LogLevel.Core, "Found " + list.LobbiesMatching + " steam lobbies");
	}
	private void UserStatsReceived(UserStatsReceived stats)
	{
		// A failure is logged and nothing else happens. Achievements are registered even when
		// Failed; the lobby argument and workshop refresh run only when not Failed.
		if (stats.Result != Result.OK)
		{
			AllaNia.Error(LogLevel.Core, "UserStatsReceived: " + stats.Result.ToString());
		}
		else
		{
			this.InitializeAchievements();
			if (!this.Failed)
			{
				string[] commandLineArgs = Environment.GetCommandLineArgs();
				for (int i = 0; i < commandLineArgs.Length; i++)
				{
					// Only the first "+connect_lobby" is used. Its next argument must parse as
					// ulong: "+connect_lobby 123" requests data for lobby 123, and a non-number is
					// ignored.
					if (commandLineArgs[i] == "+connect_lobby")
					{
						i++;
						ulong num;
						if (i < commandLineArgs.Length && ulong.TryParse(commandLineArgs[i], out num))
						{
							AllaNia.Log(LogLevel.Core, "Requested to join lobby (cmdline): " + num.ToString());
							this.m_inviteLobbyTmp = new SteamID(num);
							SteamManager.instance.SteamInterface.Matchmaking.RequestLobbyData(this.m_inviteLobbyTmp);
						}
						break;
					}
				}
				this.RefreshWorkshopFiles();
			}
		}
	}
	private void LobbyEnterResult(LobbyEnter lobby, bool ioFailure)
	{
		// LobbyID is recorded first so a pending leave can use it. On failure LobbyID stays
		// Invalid, because JoinLobby already cleared it.
		if (lobby.ChatRoomEnterResponse == ChatRoomEnterResponse.Success)
		{
			this.LobbyID = lobby.SteamIDLobby;
			if (this.m_leaveLobby)
			{
				this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
				this.LobbyID = SteamID.Invalid;
			}
			else
			{
				AllaNia.Log(LogLevel.Core, "Successfully joined steam lobby");
			}
		}
		else
		{
			AllaNia.Log(LogLevel.Core, "Steam lobby join failed: " + lobby.ChatRoomEnterResponse.ToString());
		}
	}
	private void LobbyKicked(LobbyKicked lobby)
	{
		// Only the id is cleared; no leave request is sent.
		this.LobbyID = SteamID.Invalid;
	}
	private void LobbyCreatedResult(LobbyCreated lobby, bool ioFailure)
	{
		if (lobby.Result == Result.OK)
		{
			this.LobbyID = lobby.SteamIDLobby;
			// myLobbyID is kept even if the lobby is left at once below.
			this.myLobbyID = lobby.SteamIDLobby;
			if (this.m_leaveLobby)
			{
				this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
				this.LobbyID = SteamID.Invalid;
			}
			else
			{
				if (this.m_lobbyData != null)
				{
					// Reads pairs: {"k1","v1","k2","v2"} gives two SetLobbyData calls.
					int num = 0;
					while (num < this.m_lobbyData.Length)
					{
						string lobbyKey = this.m_lobbyData[num++];
						string lobbyValue = this.m_lobbyData[num++];
						this.SteamInterface.Matchmaking.SetLobbyData(this.LobbyID, lobbyKey, lobbyValue);
					}
				}
				// The lobby stays Private until its data has been set.
				this.SteamInterface.Matchmaking.SetLobbyType(this.LobbyID, this.m_lobbyType);
				AllaNia.Log(LogLevel.Core, "Successfully created steam lobby");
			}
		}
		else
		{
			AllaNia.Log(LogLevel.Core, "Steam lobby creation failed: " + lobby.Result.ToString());
		}
	}
	private void InitializeSingletons()
	{
		// Ensure is called on each of these, in this order, on every path through Awake.
		Singleton<CloudManager>.Ensure();
		Singleton<GlobalSettings>.Ensure();
		SingletonGameObject<Console>.Ensure();
		Singleton<AllaNia>.Ensure();
		Singleton<SettingsManager>.Ensure();
		Singleton<StatManager>.Ensure();
		Singleton<Locale>.Ensure();
		Singleton<Networking>.Ensure();
		Singleton<PrilalioServices>.Ensure();
		Singleton<PigsManager>.Ensure();
		Singleton<PangManager>.Ensure();
		SingletonGameObject<DataStoreManager>.Ensure();
		Singleton<BundlesManager>.Ensure();
	}
	private void InitializeAchievements()
	{
		// Each line registers a threshold for an achievement not yet earned; the limits, steps and
		// multipliers are passed through unchanged.
		this.AddAtLeastAchievement("weve-got-a-winner", "multiplayer-games-won", 1L, 1, 0);
		this.AddAtLeastAchievement("gone-shopping", "total-vehicles-bought", string.Empty, 1L, 1, 0);
		this.AddAtLeastAchievement("we-can-build-it", "road-build-length-last", "road", 1024000L, 1, 0);
		this.AddAtLeastAchievement("modern-days", "unique-scenarios-completed", "default", 12L, 12, 1);
		this.AddAtLeastAchievement("green-city", "green-city-time", 1728000000000L, 4, 12);
		this.AddAtLeastAchievement("like-sardines", "transported-with-two-vehicles", 1500L, 3, 500);
		this.AddAtLeastAchievement("top-dog", "reputation", string.Empty, 1038091L, 1, 0);
		this.AddAtMostAchievement("no-friend-of-mine", "reputation", string.Empty, 10485L, 1, 0);
		this.AddAtLeastAchievement("transportation-is-the-business-1", "transport-total", string.Empty, 1000L, 2, 500);
		this.AddAtLeastAchievement("transportation-is-the-business-2", "transport-total", string.Empty, 10000L, 4, 2500);
		this.AddAtLeastAchievement("transportation-is-the-business-3", "transport-total", string.Empty, 100000L, 4, 25000);
		this.AddAtLeastAchievement("my-own-fleet-1", "vehicles-running", string.Empty, 10240L, 1, 0);
		this.AddAtLeastAchievement("my-own-fleet-2", "vehicles-running", string.Empty, 51200L, 1, 0);
		this.AddAtLeastAchievement("my-own-fleet-3", "vehicles-running", string.Empty, 153600L, 1, 0);
		this.AddAtLeastAchievement("metropolis-1", "population", string.Empty, 50000L, 1, 0);
		this.AddAtLeastAchievement("metropolis-2", "population", string.Empty, 75000L, 1, 0);
		this.AddAtLeastAchievement("metropolis-3", "population", string.Empty, 100000L, 1, 0);
		this.AddAtLeastAchievement("money-money-money-1", "money-amount", 15000000L, 1, 0);
		this.AddAtLeastAchievement("money-money-money-2", "money-amount", 30000000L, 1, 0);
		this.AddAtLeastAchievement("money-money-money-3", "money-amount", 100000000L, 1, 0);
		this.AddAtLeastAchievement("trams-around-1", "linecount", "tram", 3L, 1, 0);
		this.AddAtLeastAchievement("trams-around-2", "linecount", "tram", 10L, 1, 0);
		this.AddAtLeastAchievement("trams-around-3", "linecount", "tram", 25L, 1, 0);
		this.AddAtLeastAchievement("are-you-bus-1", "linecount", "bus", 3L, 1, 0);
		this.AddAtLeastAchievement("are-you-bus-2", "linecount", "bus", 10L, 1, 0);
		this.AddAtLeastAchievement("are-you-bus-3", "linecount", "bus", 25L, 1, 0);
		this.AddAtLeastAchievement("and-metros-for-all-1", "linecount", "metro", 2L, 1, 0);
		this.AddAtLeastAchievement("and-metros-for-all-2", "linecount", "metro", 8L, 1, 0);
		this.AddAtLeastAchievement("and-metros-for-all-3", "linecount", "metro", 15L, 1, 0);
		this.AddAtLeastAchievement("trollin-1", "linecount", "trolley", 3L, 1, 0);
		this.AddAtLeastAchievement("trollin-2", "linecount", "trolley", 10L, 1, 0);
		this.AddAtLeastAchievement("trollin-3", "linecount", "trolley", 25L, 1, 0);
		this.AddAtLeastAchievement("on-the-waves-1", "linecount", "waterbus", 2L, 1, 0);
		this.AddAtLeastAchievement("on-the-waves-2", "linecount", "waterbus", 5L, 1, 0);
		this.AddAtLeastAchievement("on-the-waves-3", "linecount", "waterbus", 10L, 1, 0);
		this.AddAtLeastAchievement("its-how-you-use-it-1", "last-line-length", string.Empty, 1024000L, 1, 0);
		this.AddAtLeastAchievement("its-how-you-use-it-2", "last-line-length", string.Empty, 2048000L, 1, 0);
		this.AddAtLeastAchievement("its-how-you-use-it-3", "last-line-length", string.Empty, 5120000L, 1, 0);
		this.AddAtLeastAchievement("the-cover-up", "coverage", string.Empty, 1048576L, 1, 0);
		this.AddAtLeastAchievement("totally-lined-1", "linecount", string.Empty, 30L, 1, 0);
		this.AddAtLeastAchievement("totally-lined-2", "linecount", string.Empty, 60L, 1, 0);
		this.AddAtLeastAchievement("totally-lined-3", "linecount", string.Empty, 100L, 1, 0);
		this.AddAtLeastAchievement("tick-tock-1", "time-total-game", 72000000000L, 1, 0);
		this.AddAtLeastAchievement("tick-tock-2", "time-total-game", 360000000000L, 2, 5);
		this.AddAtLeastAchievement("tick-tock-3", "time-total-game", 2160000000000L, 4, 15);
		this.AddAtLeastAchievement("got-my-bucket-and-spade-1", "games-started-sandbox", 2L, 1, 0);
		this.AddAtLeastAchievement("got-my-bucket-and-spade-2", "games-started-sandbox", 10L, 2, 5);
		this.AddAtLeastAchievement("got-my-bucket-and-spade-3", "games-started-sandbox", 60L, 4, 15);
		this.AddAtLeastAchievement("gather-around-1", "games-started-multiplayer", 2L, 1, 0);
		this.AddAtLeastAchievement("gather-around-2", "games-started-multiplayer", 10L, 2, 5);
		this.AddAtLeastAchievement("gather-around-3", "games-started-multiplayer", 60L, 4, 15);
	}
	/// <summary>
	/// Skips achievements already earned. If Steam cannot report the status, it logs the stat name
	/// and registers nothing.
	/// </summary>
	private void AddAtLeastAchievement(string name, string stat, long limit, int steps, int multiplier)
	{
		bool achieved;
		if (this.SteamInterface.Stats.GetAchievement(name, out achieved))
		{
			if (!achieved)
			{
				StatManager.Get<StatManager.Long>(stat).AddAtLeastAchievement(limit, name, steps, multiplier);
			}
		}
		else
		{
			AllaNia.Error(LogLevel.Core, "GetAchievement: false (stat: " + stat + ")");
		}
	}
	/// <summary>
	/// The group, which may be empty, selects a Long inside an Array stat; the ungrouped overload
	/// uses a Long stat directly.
	/// </summary>
	private void AddAtLeastAchievement(string name, string stat, string group, long limit, int steps, int multiplier)
	{
		bool achieved;
		if (this.SteamInterface.Stats.GetAchievement(name, out achieved))
		{
			if (!achieved)
			{
				StatManager.Get<StatManager.Array>(stat).Get<StatManager.Long>(group).AddAtLeastAchievement(limit, name, steps, multiplier);
			}
		}
		else
		{
			AllaNia.Error(LogLevel.Core, "GetAchievement: false (stat: " + stat + "[" + group + "])");
		}
	}
	/// <summary>
	/// Same lookup as the grouped at-least overload, but it registers an at-most threshold.
	/// </summary>
	private void AddAtMostAchievement(string name, string stat, string group, long limit, int steps, int multiplier)
	{
		bool achieved;
		if (this.SteamInterface.Stats.GetAchievement(name, out achieved))
		{
			if (!achieved)
			{
				StatManager.Get<StatManager.Array>(stat).Get<StatManager.Long>(group).AddAtMostAchievement(limit, name, steps, multiplier);
			}
		}
		else
		{
			AllaNia.Error(LogLevel.Core, "GetAchievement: false (stat: " + stat + "[" + group + "])");
		}
	}
	private void OverlayToggle(GameOverlayActivated value)
	{
		if (value.Active)
		{
			AllaNia.Log(LogLevel.Core, "Overlay shown");
		}
		else
		{
			AllaNia.Log(LogLevel.Core, "Overlay closed");
		}
		// Key state is reset both when the overlay opens and when it closes.
		SettingsManager.ResetKeys();
	}
	private void ExceptionThrown(Exception e)
	{
		// Logs exceptions reported through the wrapper's ExceptionThrown event.
		AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
	}
	private void Update()
	{
        // This null check covers both a failed initialization and the time after Cleanup.
        if (this.SteamInterface != null)
		{
            this.SteamInterface.Update();
		}
	}
	private void OnDestroy()
	{
		this.Cleanup();
	}
	private void OnApplicationQuit()
	{
		this.Cleanup();
	}
	private void Cleanup()
	{
        // OnDestroy and OnApplicationQuit both call this; setting SteamInterface to null makes the
        // second call do nothing.
        if (this.SteamInterface != null)
		{
			if (this.LobbyID != SteamID.Invalid)
			{
				this.SteamInterface.Matchmaking.LeaveLobby(this.LobbyID);
				this.LobbyID = SteamID.Invalid;
			}
			// In the editor only managed resources are released, which the Awake message ties to
			// calling Steam.Initialize again without AlreadyLoadedException.
			if (Application.isEditor)
			{
                this.SteamInterface.ReleaseManagedResources();
			}
			else
			{
                this.SteamInterface.Shutdown();
			}
            this.SteamInterface = null;
		}
	}
	/// <summary>
	/// A struct, so reads from the dictionaries are copies; every change must be stored back, as
	/// the handlers do.
	/// </summary>
	public struct WorkshopFile
	{
		/// <summary>
		/// Set from a share result or from the details; used for UGCDownload.
		/// </summary>
		public UGCHandle m_handle;
		public string m_name;
		public string m_desc;
		public string m_file;
		public string m_previewFile;
		public string m_tags;
		/// <summary>
		/// Values set in this class: -2 publish or update failed, -1 share failed, 0 awaiting main
		/// share, 1 awaiting preview share, 2 awaiting publish or update result, 3 published.
		/// </summary>
		public int m_publishState;
		public RemoteStoragePublishedFileVisibility m_visibility;
		/// <summary>
		/// 0 for a new publish; a nonzero value selects the update path.
		/// </summary>
		public ulong m_publishID;
	}
}
