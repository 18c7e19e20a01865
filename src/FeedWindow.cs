/*
 * Shows one entry at a time from PangManager's feed list, as an image with a title or as a
 * full-width title, and moves to the next non-failed feed every 10 seconds. Hovering shows
 * previous and next buttons when at least two feeds are usable, and rotation pauses until about a
 * second after the pointer leaves. Clicking opens the feed's store page, Steam store entry or web
 * page. m_feedIndex is the shared cursor that navigation, SetActive, OnPress and Refresh all read,
 * and Refresh only displays the feed it points at.
 */
using System.Collections.Generic;
using UnityEngine;

public class FeedWindow : MonoBehaviour
{
	public UILabel m_titleLabel;

	public UILabel m_titleLabelFull;

	public Button m_previousButton;

	public Button m_nextButton;

	public UITexture m_image;

	public UISprite m_background;

	public DialogWindow m_storeDialog;

	private float m_changeTimer;

	private bool m_initialized;

	private int m_feedIndex;

	private bool m_hover;

	private int m_lastScreenWidth;

	private UIPanel m_panel;

	private float m_hoverTimer;

	private void Awake()
	{
		// Awake does not run while the object is inactive, so Refresh repeats this setup, and the
		// flag keeps it from running twice.
		if (!m_initialized)
		{
			// The copy lets mainTexture changes affect only this window; OnDestroy destroys the
			// copy.
			m_image.material = (Material)Object.Instantiate(m_image.material);
			m_panel = GetComponent<UIPanel>();
			m_initialized = true;
		}
	}

	private void OnDestroy()
	{
		if (m_initialized)
		{
			Object.Destroy(m_image.material);
			m_initialized = false;
		}
	}

	private void OnPreviousFeed()
	{
		List<PangManager.Feed> feeds = Singleton<PangManager>.instance.Feeds;
		int loadedCount = Singleton<PangManager>.instance.LoadedCount;
		if (loadedCount <= 1)
		{
			return;
		}
		// Adding loadedCount before subtracting keeps the index non-negative, so index 0 of 4 goes
		// to 3; the loop skips failed feeds and stops without change if it wraps back to the
		// current one.
		int num = (m_feedIndex + loadedCount - 1) % loadedCount;
		while (num != m_feedIndex)
		{
			PangManager.Feed feed = feeds[num];
			if (feed.m_failed)
			{
				num = (num + loadedCount - 1) % loadedCount;
				continue;
			}
			m_changeTimer = 0f;
			m_feedIndex = num;
			Refresh();
			break;
		}
	}

	private void OnNextFeed()
	{
		List<PangManager.Feed> feeds = Singleton<PangManager>.instance.Feeds;
		int loadedCount = Singleton<PangManager>.instance.LoadedCount;
		if (loadedCount <= 1)
		{
			return;
		}
		int num = (m_feedIndex + 1) % loadedCount;
		while (num != m_feedIndex)
		{
			PangManager.Feed feed = feeds[num];
			if (feed.m_failed)
			{
				num = (num + 1) % loadedCount;
				continue;
			}
			m_changeTimer = 0f;
			m_feedIndex = num;
			Refresh();
			break;
		}
	}

	private void Update()
	{
		if (m_hoverTimer > 0f)
		{
			// While the pointer is over the window or either button shows a non-regular sprite,
			// the hide countdown stays at 1 second; auto-rotation does not advance until it runs
			// out.
			if (m_hover || m_previousButton.spriteObject.spriteName != m_previousButton.regularSprite || m_nextButton.spriteObject.spriteName != m_nextButton.regularSprite)
			{
				m_hoverTimer = 1f;
				return;
			}
			m_hoverTimer -= Time.deltaTime;
			if (m_hoverTimer <= 0f)
			{
				m_previousButton.gameObject.SetActive(false);
				m_nextButton.gameObject.SetActive(false);
			}
		}
		else
		{
			m_changeTimer += Time.deltaTime;
			// m_changeTimer is reset only when OnNextFeed or OnPreviousFeed actually switches
			// feeds.
			if (m_changeTimer >= 10f)
			{
				int loadedCount = Singleton<PangManager>.instance.LoadedCount;
				int failedCount = Singleton<PangManager>.instance.FailedCount;
				if (loadedCount - failedCount >= 2)
				{
					OnNextFeed();
				}
			}
		}
	}

	private void OnHover(bool isOver)
	{
		m_hover = isOver;
		m_hoverTimer = 1f;
		m_background.spriteName = (isOver ? "tooltip-bg-ho" : "tooltip-bg");
		if (isOver)
		{
			int loadedCount = Singleton<PangManager>.instance.LoadedCount;
			int failedCount = Singleton<PangManager>.instance.FailedCount;
			m_previousButton.gameObject.SetActive(loadedCount - failedCount >= 2);
			m_nextButton.gameObject.SetActive(loadedCount - failedCount >= 2);
		}
	}

	private void OnPress(bool isPressed)
	{
		if (!isPressed)
		{
			return;
		}
		int loadedCount = Singleton<PangManager>.instance.LoadedCount;
		List<PangManager.Feed> feeds = Singleton<PangManager>.instance.Feeds;
		// m_feedIndex can reach loadedCount, for example after SetActive has skipped past trailing
		// failed feeds.
		if (m_feedIndex >= loadedCount)
		{
			return;
		}
		PangManager.Feed feed = feeds[m_feedIndex];
		// The store page comes first, then the Steam store for the app ID, then the web URL; both
		// overlay actions are skipped when SteamManager reports failure.
		if (feed.m_pigsPage != null && feed.m_pigsPage != string.Empty)
		{
			StoreDialog.m_lastSelectedPage = feed.m_pigsPage;
			m_storeDialog.CreateInstance(base.gameObject, string.Empty);
		}
		else if (feed.m_steamApp != 0L && !Singleton<SteamManager>.instance.Failed)
		{
			Singleton<SteamManager>.instance.SteamInterface.Friends.ActivateGameOverlayToStore(new ManagedSteam.SteamTypes.AppID((ulong)feed.m_steamApp));
			// Resets the hover flag, timer and background as if the pointer had left.
			OnHover(false);
		}
		else if (feed.m_url != null && feed.m_url != string.Empty && !Singleton<SteamManager>.instance.Failed)
		{
			Singleton<SteamManager>.instance.SteamInterface.Friends.ActivateGameOverlayToWebPage(feed.m_url);
			OnHover(false);
		}
	}

	private void Refresh()
	{
		if (!m_initialized)
		{
			m_image.material = (Material)Object.Instantiate(m_image.material);
			m_panel = GetComponent<UIPanel>();
			m_initialized = true;
		}
		if (Screen.width != m_lastScreenWidth)
		{
			// Re-anchored only when the screen width changes; a width of 1280 gives x = -84 - 320
			// = -404.
			base.transform.localPosition = new Vector3(-84 - (int)((float)Screen.width * 0.25f), -20f, 0f);
			m_lastScreenWidth = Screen.width;
		}
		int loadedCount = Singleton<PangManager>.instance.LoadedCount;
		int failedCount = Singleton<PangManager>.instance.FailedCount;
		List<PangManager.Feed> feeds = Singleton<PangManager>.instance.Feeds;
		if (m_feedIndex >= loadedCount)
		{
			return;
		}
		PangManager.Feed feed = feeds[m_feedIndex];
		// A feed with no image but an offer ID takes the image of the store item whose key matches
		// the offer's key, searched in each store page's sub-menus; that page becomes the click
		// target.
		if (feed.m_texture == null && feed.m_pigsOffer != 0)
		{
			Dictionary<string, PigsManager.Offer> offers = Singleton<PigsManager>.instance.Offers;
			if (offers != null)
			{
				foreach (KeyValuePair<string, PigsManager.Offer> item in offers)
				{
					if (item.Value.m_id != feed.m_pigsOffer)
					{
						continue;
					}
					string key = item.Key;
					MenuDataStore.Menu menu = DataStoreManager.GetMenu("store");
					if (menu != null)
					{
						foreach (KeyValuePair<string, MenuDataStore.Menu> subMenu in menu.m_subMenus)
						{
							if (subMenu.Value.m_subMenus.ContainsKey(key))
							{
								feed.m_texture = subMenu.Value.m_subMenus[key].m_item.m_texture;
								feed.m_pigsPage = subMenu.Key;
							}
						}
					}
					break;
				}
			}
		}
		// With an image, the title goes in the short label; without one, it goes in the full-width
		// label and the image is hidden.
		if (feed.m_texture != null)
		{
			m_image.material.mainTexture = feed.m_texture;
			Material material = m_image.material;
			// Setting the material to null and back runs the widget's material setter again with
			// the new mainTexture.
			m_image.material = null;
			m_image.material = material;
			m_titleLabel.text = feed.m_title;
			m_titleLabelFull.text = string.Empty;
			m_image.gameObject.SetActive(true);
		}
		else
		{
			m_image.material.mainTexture = null;
			m_titleLabel.text = string.Empty;
			m_titleLabelFull.text = feed.m_title;
			m_image.gameObject.SetActive(false);
		}
	}

	public void SetActive(bool active)
	{
		// A repeated call with the current state neither refreshes nor skips feeds.
		if (active == base.gameObject.activeSelf)
		{
			return;
		}
		if (active)
		{
			List<PangManager.Feed> feeds = Singleton<PangManager>.instance.Feeds;
			int loadedCount = Singleton<PangManager>.instance.LoadedCount;
			// Moves forward past failed feeds to the first usable one; if none remains, the window
			// stays inactive with m_feedIndex at loadedCount.
			while (m_feedIndex < loadedCount)
			{
				PangManager.Feed feed = feeds[m_feedIndex];
				if (!feed.m_failed)
				{
					Refresh();
					base.gameObject.SetActive(true);
					break;
				}
				m_feedIndex++;
			}
		}
		else
		{
			base.gameObject.SetActive(false);
		}
	}
}
