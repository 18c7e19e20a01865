/*
 * Keeps the dialog in step with PigsManager by polling it each frame rather than waiting for
 * callbacks. Start asks PigsManager to check the offers. Update shows the error dialog while
 * either request has failed, and rebuilds the dialog when PigsManager's offer or item dictionary
 * has changed. Refresh rebuilds all three grids and the total from the cart, the selected page and
 * the last offers drawn. Each button sends its key back by event name to OnSelectPage, OnAddToCart
 * or OnRemoveFromCart, which change the state and call Refresh again.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The in-game store. Its pages and items are the "store" menu (pages, each with its items, an
/// item's name being its offer's key); the offers and the owned items come from PigsManager. Items
/// not owned are added to a cart; the checkout buys the free ones one by one and the others in one
/// order. A store that cannot be reached shows the storefailed error.
/// </summary>
public class StoreDialog : DialogWindow
{
	/// <summary>The page a new store dialog opens on.</summary>
	public static string m_lastSelectedPage;

	public ControlGrid m_pageGrid;
	public ControlGrid m_itemGrid;
	public ControlGrid m_cartGrid;
	public UILabel m_totalLabel;
	public DialogWindow m_errorDialog;

	private List<string> m_cart = new List<string>();
	/// <summary>
	/// The dictionaries the grids were last drawn from, which Update compares with PigsManager's by
	/// reference.
	/// </summary>
	private Dictionary<string, PigsManager.Offer> m_shownOffers;
	private Dictionary<string, int> m_shownItems;

	void Start()
	{
		Singleton<PigsManager>.instance.CheckOffers();
		Refresh();
	}

	void Update()
	{
		PigsManager pigs = Singleton<PigsManager>.instance;
		if (pigs.OffersFailed || pigs.CheckoutFailed) {
			m_errorDialog.CreateInstance(gameObject, "text=storefailed");
		}
		// Reference comparison: a new dictionary from PigsManager triggers a rebuild, but a change
		// made inside the same dictionary does not.
		if (pigs.Offers != m_shownOffers || pigs.Items != m_shownItems) {
			Refresh();
		}
	}

	private void Refresh()
	{
		PigsManager pigs = Singleton<PigsManager>.instance;
		// Stored before the menu check, so a missing store menu does not make Update retry on
		// every frame.
		m_shownOffers = pigs.Offers;
		m_shownItems = pigs.Items;
		MenuDataStore.Menu store = DataStoreManager.GetMenu("store");
		if (store == null)
			return;
		// Owned items, and items no longer offered, leave the cart.
		m_cart.RemoveAll(delegate(string key) { return pigs.OwnItem(key, 0) || m_shownOffers == null || !m_shownOffers.ContainsKey(key); });
		MenuDataStore.Menu page = null;
		// An unknown or unset page falls back to the first page in the menu's enumeration order;
		// with no pages, page stays null and the item grid is empty.
		if (m_lastSelectedPage == null || !store.m_subMenus.TryGetValue(m_lastSelectedPage, out page)) {
			foreach (KeyValuePair<string, MenuDataStore.Menu> first in store.m_subMenus) {
				m_lastSelectedPage = first.Key;
				page = first.Value;
				break;
			}
		}
		// The count is set and the grid refreshed before filling, since m_controls is indexed up
		// to that count.
		m_pageGrid.m_number = store.m_subMenus.Count;
		m_pageGrid.Refresh();
		int i = 0;
		foreach (string key in store.m_subMenus.Keys) {
			SetButton(m_pageGrid.m_controls[i++], "OnSelectPage", key, Locale.Get("STORE_PAGE_" + key), true);
		}
		m_itemGrid.m_number = page != null ? page.m_subMenus.Count : 0;
		m_itemGrid.Refresh();
		i = 0;
		if (page != null) {
			foreach (string key in page.m_subMenus.Keys) {
				string text = Locale.Get("STORE_NAME_" + key);
				PigsManager.Offer offer = default(PigsManager.Offer);
				// An item is clickable only if it is offered and not owned; only then is its price
				// shown.
				bool available = m_shownOffers != null && m_shownOffers.TryGetValue(key, out offer) && !pigs.OwnItem(key, 0);
				if (available)
					text += "  " + Price(offer.m_priceAmount, offer.m_currency);
				SetButton(m_itemGrid.m_controls[i++], "OnAddToCart", key, text, available);
			}
		}
		m_cartGrid.m_number = m_cart.Count;
		m_cartGrid.Refresh();
		double total = 0.0;
		string currency = string.Empty;
		for (i = 0; i < m_cart.Count; i++) {
			StoreCartItem item = m_cartGrid.m_controls[i].GetComponent<StoreCartItem>();
			item.m_nameLabel.text = Locale.Get("STORE_NAME_" + m_cart[i]);
			item.m_removeButton.m_target = gameObject;
			item.m_removeButton.m_event = "OnRemoveFromCart";
			item.m_removeButton.m_parameter = m_cart[i];
			// The total adds every cart price, and the label shows the currency of the last cart
			// item.
			total += m_shownOffers[m_cart[i]].m_priceAmount;
			currency = m_shownOffers[m_cart[i]].m_currency;
		}
		m_totalLabel.text = m_cart.Count != 0 ? Price(total, currency) : string.Empty;
	}

	private void SetButton(GameObject control, string action, string key, string text, bool enabled)
	{
		Button button = control.GetComponent<Button>();
		button.m_target = gameObject;
		button.m_event = action;
		button.m_parameter = key;
		button.Enabled = enabled;
		control.GetComponentInChildren<UILabel>().text = text;
	}

	private static string Price(double amount, string currency)
	{
		// Two decimals, then the currency: for example, 2.5 with "EUR" gives "2.50 EUR".
		return string.Format("{0:0.00} {1}", amount, currency);
	}

	void OnSelectPage(string page)
	{
		m_lastSelectedPage = page;
		Refresh();
	}

	void OnAddToCart(string key)
	{
		// A key is held at most once, so the total counts each offer once.
		if (!m_cart.Contains(key))
			m_cart.Add(key);
		Refresh();
	}

	void OnRemoveFromCart(string key)
	{
		m_cart.Remove(key);
		Refresh();
	}

	void OnCheckout()
	{
		if (m_cart.Count == 0)
			return;
		PigsManager pigs = Singleton<PigsManager>.instance;
		List<string> paid = new List<string>();
		bool started = true;
		foreach (string key in m_cart) {
			// Free offers are bought one by one; paid ones are collected for one order, and
			// started turns false if any call returns false.
			if (m_shownOffers[key].m_priceAmount == 0.0)
				started &= pigs.PurchaseFreeOffer(key);
			else
				paid.Add(key);
		}
		if (paid.Count != 0)
			started &= pigs.PurchaseOffers(paid.ToArray());
		if (!started) {
			m_errorDialog.CreateInstance(gameObject, "text=storefailed");
			return;
		}
		// The cart is cleared only once every purchase has started; after a failure it stays for
		// another try.
		m_cart.Clear();
		Refresh();
	}

	void OnClose()
	{
		Destroy(gameObject);
	}
}
