/*
 * Fetches feed entries from PrilalioServices at startup, keeps the valid ones sorted newest first,
 * then loads each entry's image or waits for store offers, one entry at a time. Awake starts a
 * single coroutine that assigns m_feeds before any loading begins, so Feeds stays null if the
 * request returns no entries. LoadedCount and FailedCount grow as each entry finishes, so callers
 * can show progress against Feeds.Count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PangManager : Singleton<PangManager>
{
	public class Feed
	{
		public string m_timestamp;
		public string m_title;
		public string m_url;
		public string m_imageUrl;
		
		public Texture2D m_texture;
		public long m_steamApp;
		public int m_pigsOffer;
		public string m_pigsPage;
		
		public bool m_loading;
		public bool m_failed;
	}
	
	[System.NonSerialized]
	private List<Feed> m_feeds;
	
	private int m_loadedCount;
	private int m_failedCount;
	
	private static int FeedCompare(Feed a, Feed b)
	{
		// Reversing the arguments gives descending string order, so with equal-width timestamps
		// the newest entry sorts first.
		return string.Compare(b.m_timestamp, a.m_timestamp);
	}

	// Feeds
	public List<PangManager.Feed> Feeds
	{
		get
		{
			return m_feeds;
		}
	}
	
	// Progress
	public int LoadedCount
	{ 
		get
		{
			return m_loadedCount;
		}
	}
	
	// Failed
	public int FailedCount
	{
		get
		{
			return m_failedCount;
		}
	}
	
	void Awake()
	{
		StartCoroutine(StartUp());
	}
	
	IEnumerator StartUp()
	{
		// Request the entries
		PrilalioServices.Feeds feeds = new PrilalioServices.Feeds();
		yield return StartCoroutine(Singleton<PrilalioServices>.instance.GetFeeds(feeds));
		
		if(feeds.entries == null || feeds.entries.Count == 0)
			yield break;
		AllaNia.Log(LogLevel.Core, "Found " + feeds.entries.Count + " PANG entries");
		
		// Get entries
		List<PangManager.Feed> feedRows = new List<PangManager.Feed>();
		foreach(PrilalioServices.Feeds.Entry entry in feeds.entries)
		{
			// Skip invalid
			if(entry.title == null || entry.title == string.Empty || entry.timestamp == null)
				continue;
			
			// Add it
			PangManager.Feed feed = new PangManager.Feed();
			feed.m_timestamp = entry.timestamp;
			feed.m_title = entry.title;
			feed.m_url = entry.url;
			feed.m_steamApp = entry.steam_appid;
			feed.m_pigsOffer = entry.in_game_store_offer;
			feed.m_imageUrl = entry.img;
			// An entry needs loading only if it has an image URL or a nonzero store offer; other
			// entries are marked loaded immediately.
			feed.m_loading = (entry.img != null && entry.img != string.Empty) || entry.in_game_store_offer != 0;
			feed.m_failed = false;
			feedRows.Add(feed);
		}
		
		// Sort feeds
		feedRows.Sort(FeedCompare);
		// Assigned before the loading loop so callers can list rows while their images are still
		// arriving.
		m_feeds = feedRows;
		
		for(int i = 0; i < m_feeds.Count; i++)
		{
			PangManager.Feed feed = m_feeds[i];
			
			// Load it
			if(feed.m_loading)
			{
				if(feed.m_imageUrl != null && feed.m_imageUrl != string.Empty)
				{
					HTTP.Request request = new HTTP.Request("GET", feed.m_imageUrl);
					request.headers.Set("User-Agent", Singleton<PrilalioServices>.instance.UserAgent);
					request.headers.Set("Connection", "close");
					request.useCache = false;
					request.Send();
					
					// Wait until done
					while(!request.isDone)
						yield return new WaitForEndOfFrame();
					
					// A transport error, a status other than 200 or 304, and undecodable bytes
					// each mark the entry failed and add one to m_failedCount.
					if(request.exception != null)
					{
						AllaNia.Error(LogLevel.Core, "Loading PANG image failed: " + request.exception.Message + "\n" + request.exception.StackTrace);
						feed.m_failed = true;
						m_failedCount++;
					}
					else if(request.response.status != 200 && request.response.status != 304)
					{
						AllaNia.Error(LogLevel.Core, "Loading PANG image failed: Status code = " + request.response.status);
						feed.m_failed = true;
						m_failedCount++;
					}
					else
					{
						// LoadImage resizes the texture to the decoded image, so 256x128 is only
						// the initial size.
						Texture2D tx = new Texture2D(256, 128, TextureFormat.RGBA32, false, false);
						if(!tx.LoadImage(request.response.Bytes))
						{
							AllaNia.Error(LogLevel.Core, "Loading PANG image failed: Invalid data");
							feed.m_failed = true;
							m_failedCount++;
						}
						else
							feed.m_texture = tx;
					}
				}
				else if(feed.m_pigsOffer != 0)
				{
					Dictionary<string, PigsManager.Offer> offers = Singleton<PigsManager>.instance.Offers;
					// Offers stays null until PigsManager has them; the wait stops early, marking
					// the entry failed, once Steam or offer loading reports failure.
					while(offers == null)
					{
						if(Singleton<SteamManager>.instance.Failed || Singleton<PigsManager>.instance.OffersFailed)
						{
							feed.m_failed = true;
							m_failedCount++;
							break;
						}
						
						yield return new WaitForEndOfFrame();
						offers = Singleton<PigsManager>.instance.Offers;
					}
				}
				
				feed.m_loading = false;
			}
			
			// Counts every entry, failed or not, so it equals m_feeds.Count when the coroutine
			// ends.
			m_loadedCount++;
		}
	}
}
