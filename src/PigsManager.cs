/*
 * Keeps the player's in-game store state: offers priced in the player's currency, keyed by
 * presentation key, and a map of owned item names. Outside the editor, when Steam is available and
 * no local store file exists, Awake loads a local item cache whose entries carry a hash tied to
 * the Steam ID, then fetches owned items and then offers from PrilalioServices in sequence. A
 * purchase first initialises a transaction and later finalises it through FinalizeOrder with the
 * order id, and each successful grant merges items and rewrites the cache. Failures are reported
 * through flags that read once and reset. In the editor, CheckOffers builds offers from the store
 * menu data and writes them to a store file, and a non-editor run that finds that file loads it
 * instead of contacting the service.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PigsManager : Singleton<PigsManager>
{
    /// <summary>
    /// One priced offer. The discount flag is stored as an int (0 or 1) so that it serialises
    /// through WriteInt32.
    /// </summary>
    public struct Offer
    {
        public int m_id;
        public double m_priceAmount;
        public int m_isDiscounted;
        public double m_undiscountedPriceAmount;
        public string m_presentationKey;
        public string m_currency;

        /// <summary>
        /// The field order here must match Deserialize exactly, because the stream carries no field
        /// names.
        /// </summary>
        public void Serialize(DataSerializer s)
        {
            s.WriteInt32(this.m_id);
            s.WriteDouble(this.m_priceAmount);
            s.WriteInt32(this.m_isDiscounted);
            s.WriteDouble(this.m_undiscountedPriceAmount);
            s.WriteSharedString(this.m_presentationKey);
            s.WriteSharedString(this.m_currency);
        }

        public void Deserialize(DataSerializer s)
        {
            this.m_id = s.ReadInt32();
            this.m_priceAmount = s.ReadDouble();
            this.m_isDiscounted = s.ReadInt32();
            this.m_undiscountedPriceAmount = s.ReadDouble();
            this.m_presentationKey = s.ReadSharedString();
            this.m_currency = s.ReadSharedString();
        }
    }

    /// <summary>
    /// Serialisable snapshot of offers and items, written to and read from the local store file.
    /// </summary>
    public class PigsData : IDataContainer
    {
        public Dictionary<string, PigsManager.Offer> m_offers;
        public Dictionary<string, int> m_items;

        public void Serialize(DataSerializer s)
        {
            // A null map is written as a count of 0, so it reads back as an empty dictionary
            // rather than null.
            if (this.m_offers != null)
            {
                s.WriteInt32(this.m_offers.Count);
                // Only the offer values are written; the dictionary key is rebuilt on read from
                // each offer's presentation key.
                foreach (KeyValuePair<string, PigsManager.Offer> current in this.m_offers)
                {
                    current.Value.Serialize(s);
                }
            }
            else
            {
                s.WriteInt32(0);
            }
            if (this.m_items != null)
            {
                s.WriteInt32(this.m_items.Count);
                foreach (KeyValuePair<string, int> current2 in this.m_items)
                {
                    s.WriteSharedString(current2.Key);
                    s.WriteInt32(current2.Value);
                }
            }
            else
            {
                s.WriteInt32(0);
            }
        }

        public void Deserialize(DataSerializer s)
        {
            int num = s.ReadInt32();
            this.m_offers = new Dictionary<string, PigsManager.Offer>(num);
            for (int i = 0; i < num; i++)
            {
                PigsManager.Offer value = default(PigsManager.Offer);
                value.Deserialize(s);
                // Keys by presentation key, so two offers with the same key keep only the later
                // one.
                this.m_offers[value.m_presentationKey] = value;
            }
            num = s.ReadInt32();
            this.m_items = new Dictionary<string, int>(num);
            for (int j = 0; j < num; j++)
            {
                string key = s.ReadSharedString();
                int value2 = s.ReadInt32();
                this.m_items[key] = value2;
            }
        }

        public void AfterDeserialize(DataSerializer s)
        {
        }
    }

    /// <summary>
    /// Runtime-only state, rebuilt at startup or by the service calls and never saved with the
    /// component.
    /// </summary>
    [NonSerialized]
    private Dictionary<string, int> m_items;
    [NonSerialized]
    private Dictionary<string, PigsManager.Offer> m_offers;
    /// <summary>
    /// Set only in the startup branch of Awake; purchases and order finalisation are refused while
    /// it is false.
    /// </summary>
    [NonSerialized]
    private bool m_initialized = false;
    [NonSerialized]
    private bool m_offersFailed = false;
    [NonSerialized]
    private bool m_checkOutFailed = false;

    public Dictionary<string, PigsManager.Offer> Offers
    {
        get
        {
            return this.m_offers;
        }
    }

    public Dictionary<string, int> Items
    {
        get
        {
            return this.m_items;
        }
    }

    /// <summary>
    /// Read-and-clear: the first read after a failure returns true and later reads return false
    /// until the next failure.
    /// </summary>
    public bool OffersFailed
    {
        get
        {
            bool result = this.m_offersFailed;
            this.m_offersFailed = false;
            return result;
        }
    }

    /// <summary>
    /// Read-and-clear like OffersFailed. The purchase entry points reset it before starting, so a
    /// true result belongs to the latest attempt.
    /// </summary>
    public bool CheckoutFailed
    {
        get
        {
            bool result = this.m_checkOutFailed;
            this.m_checkOutFailed = false;
            return result;
        }
    }

    /// <summary>
    /// Exactly one of three branches runs. If Steam failed, only the failure flag is set. Outside
    /// the editor, an existing store file supplies offers and items, and m_initialized stays false.
    /// Otherwise the cache is loaded and the online start-up coroutine begins.
    /// </summary>
    private void Awake()
    {
        if (Singleton<SteamManager>.instance.Failed)
        {
            // In the editor this leaves the flag false, so a missing Steam connection is not
            // reported as an offers failure there.
            this.m_offersFailed = !Application.isEditor;
        }
        else if (!Application.isEditor && Singleton<CloudManager>.instance.FileExists(Application.persistentDataPath + "/store"))
        {
            // A null stream means nothing could be read, and offers and items then stay null.
            CloudStream cloudStream = Singleton<CloudManager>.instance.ReadFile(Application.persistentDataPath + "/store", 0);
            if (cloudStream != null)
            {
                try
                {
                    // The cast assumes the file holds a PigsData. Any exception, including a bad
                    // cast, is logged and the stream is cancelled before it is closed.
                    PigsManager.PigsData pigsData = (PigsManager.PigsData)DataSerializer.Deserialize(cloudStream, false, 1024, null);
                    this.m_offers = pigsData.m_offers;
                    this.m_items = pigsData.m_items;
                }
                catch (Exception ex)
                {
                    AllaNia.Error(LogLevel.Core, "Loading store data failed: " + ex.Message + "\n" + ex.StackTrace);
                    cloudStream.Cancel();
                }
                finally
                {
                    cloudStream.Close();
                }
            }
        }
        else
        {
            this.LoadItemsCache();
            this.m_initialized = true;
            base.StartCoroutine(this.StartUp());
        }
    }

    private void OnDestroy()
    {
    }

    /// <summary>
    /// Folds each character into a 64-bit value as r = r ^ (r &lt;&lt; 1) ^ c, letting high bits
    /// fall off, and returns it as decimal text. For "ab": r = 0 ^ 0 ^ 97 = 97, then 97 ^ 194 ^ 98
    /// = 193, giving "193".
    /// </summary>
    private string MakeThingsMoreDifficult(string input)
    {
        ulong llresult = 0;
        for (int i = 0; i < input.Length; i++)
        {
            llresult = llresult ^ (llresult << 1) ^ input[i];
        }
        return llresult.ToString();
    }

    /// <summary>
    /// Rebuilds m_items from the "item-cache" stat array. Each key has the form "name|hash", and
    /// the stored value is the count. An entry is kept only if the count is positive and the hash
    /// matches a recomputation over name, count and Steam ID.
    /// </summary>
    private void LoadItemsCache()
    {
        string steamId = Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64.ToString();
        Dictionary<string, int> items = new System.Collections.Generic.Dictionary<string, int>();
        // The stat store is locked for the whole read, and the finally block releases it even if a
        // cast or lookup throws.
        StatManager.Lock();
        try
        {
            StatManager.Array array = StatManager.Get<StatManager.Array>("item-cache");
            foreach (KeyValuePair<string, StatManager.StatBase> current in array.m_items)
            {
                string[] array2 = Utilities.StringSplit(current.Key, '|');
                if (array2.Length >= 2)
                {
                    StatManager.Long @long = (StatManager.Long)current.Value;
                    string key = array2[0];
                    // For example, name "x", count 1 and Steam ID "5" are accepted only if the
                    // suffix equals MakeThingsMoreDifficult("x15"). Entries copied from another
                    // account, or with an edited count, fail this check.
                    if (@long.m_value > 0L && array2[1] == this.MakeThingsMoreDifficult(key + @long.m_value + steamId))
                    {
                        items.Add(key, (int)@long.m_value);
                    }
                }
            }
        }
        finally
        {
            StatManager.Unlock();
        }
        // Replaces the whole map, so anything held in m_items before loading is dropped.
        this.m_items = items;
    }

    /// <summary>
    /// Writes m_items back as the inverse of LoadItemsCache. The array is cleared first, so removed
    /// items disappear, and only positive counts are written.
    /// </summary>
    private void SaveItemsCache()
    {
        string steamId = Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64.ToString();
        Dictionary<string, int> items = this.m_items;
        StatManager.Lock();
        try
        {
            StatManager.Array array = StatManager.Get<StatManager.Array>("item-cache");
            array.m_items.Clear();
            if (items != null)
            {
                foreach (KeyValuePair<string, int> current in items)
                {
                    if (current.Value > 0)
                    {
                        // The key embeds the hash of name, count and Steam ID, so LoadItemsCache
                        // can recompute and compare it.
                        string key = current.Key + "|" + this.MakeThingsMoreDifficult(current.Key + current.Value + steamId);
                        array.Get<StatManager.Long>(key).Modify(true, (long)current.Value);
                    }
                }
            }
        }
        finally
        {
            StatManager.Unlock();
        }
    }

    /// <summary>
    /// Items are fetched before offers, each request waiting for the previous one to finish.
    /// </summary>
    public IEnumerator StartUp()
    {
        yield return StartCoroutine(this.GetItems());
        yield return StartCoroutine(this.GetOffers());
    }

    /// <summary>
    /// Replaces m_items with the server's list, but only when that list is non-empty. An empty or
    /// failed reply keeps the cached items.
    /// </summary>
    private IEnumerator GetItems()
    {
        PrilalioServices.OwnedItems owneditems = new PrilalioServices.OwnedItems();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.GetOwnedItems(owneditems));
        if (owneditems.items == null || owneditems.items.Count == 0)
        {
            yield break;
        }
        AllaNia.Log(LogLevel.Core, "Found " + owneditems.items.Count + " PIGS items");
        Dictionary<string, int> items = new System.Collections.Generic.Dictionary<string, int>();
        foreach (PrilalioServices.OwnedItems.Item current in owneditems.items)
        {
            if (current.itemtype != null && current.itemtype != string.Empty)
            {
                // Every owned item type counts as 1 regardless of how many instances the server
                // lists.
                items[current.itemtype] = 1;
            }
        }
        this.m_items = items;
        this.SaveItemsCache();
        yield break;
    }

    /// <summary>
    /// Clears the failure flag, then needs both the player's currency and a non-empty offer list.
    /// Otherwise it sets the flag and leaves m_offers unchanged.
    /// </summary>
    private IEnumerator GetOffers()
    {
        this.m_offersFailed = false;
        PrilalioServices.UserInfo userinfo = new PrilalioServices.UserInfo();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.GetUserInfo(userinfo));
        PrilalioServices.Offers offers = new PrilalioServices.Offers();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.GetOffers(offers));
        if (userinfo.currency == null || userinfo.currency == string.Empty || offers.offers == null || offers.offers.Count == 0)
        {
            this.m_offersFailed = true;
            yield break;
        }
        AllaNia.Log(LogLevel.Core, "Found " + offers.offers.Count + " PIGS offers");
        Dictionary<string, PigsManager.Offer> newOffers = new System.Collections.Generic.Dictionary<string, PigsManager.Offer>();
        foreach (PrilalioServices.Offers.Offer current in offers.offers)
        {
            double priceAmount;
            // Offers without a price in the player's currency, or without a presentation key, are
            // skipped.
            if (current.prices.TryGetValue(userinfo.currency, out priceAmount) && current.metadata != null && current.metadata.presentationKey != null && current.metadata.presentationKey != string.Empty)
            {
                PigsManager.Offer value = default(PigsManager.Offer);
                value.m_id = current.id;
                value.m_priceAmount = priceAmount;
                double undiscountedPriceAmount;
                // Without a base price in that currency the offer is treated as undiscounted at
                // its current price. With one, the server's isDiscounted flag and the base price
                // are used.
                if (current.metadata.basePrices == null || !current.metadata.basePrices.TryGetValue(userinfo.currency, out undiscountedPriceAmount))
                {
                    value.m_isDiscounted = 0;
                    value.m_undiscountedPriceAmount = priceAmount;
                }
                else
                {
                    value.m_isDiscounted = (current.metadata.isDiscounted ? 1 : 0);
                    value.m_undiscountedPriceAmount = undiscountedPriceAmount;
                }
                value.m_presentationKey = current.metadata.presentationKey;
                value.m_currency = userinfo.currency;
                newOffers[value.m_presentationKey] = value;
            }
        }
        // Assigned only after the map is complete, so readers never see a partly built dictionary.
        this.m_offers = newOffers;
        yield break;
    }

    /// <summary>
    /// Resolves every requested presentation key to an offer id and a localised name, then asks the
    /// service to open a transaction. Success sets nothing here; items arrive later through
    /// FinalizeOrder.
    /// </summary>
    private IEnumerator PurchaseOffersImplementation(string[] offers)
    {
        int[] offerIDs = new int[offers.Length];
        string[] descriptions = new string[offers.Length];
        int index = 0;
        foreach (string s in offers)
        {
            PigsManager.Offer offer;
            if (this.m_offers.TryGetValue(s, out offer))
            {
                offerIDs[index] = offer.m_id;
                descriptions[index] = Locale.Get("STORE_NAME_" + s);
                index++;
            }
        }
        // All names must resolve. For ["a","b"] with only "a" known, index ends at 1, not 2, so
        // checkout fails before any request is sent.
        if (index != offers.Length)
        {
            this.m_checkOutFailed = true;
            yield break;
        }
        PrilalioServices.InitTxn inittxn = new PrilalioServices.InitTxn();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.PostInitTxn(inittxn, Locale.GetCurrentLocaleCode(), offerIDs, descriptions));
        // Any result other than "OK", including null when the HTTP call failed, marks the checkout
        // as failed.
        if (inittxn.result != "OK")
        {
            this.m_checkOutFailed = true;
        }
        yield break;
    }

    /// <summary>
    /// Completes a transaction by order id and merges the granted item types into m_items with
    /// count 1, then persists them through SaveItemsCache.
    /// </summary>
    private IEnumerator FinalizeOrderImplementation(string orderID)
    {
        PrilalioServices.FinalizeTxn finalizetxn = new PrilalioServices.FinalizeTxn();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.PostFinalizeTxn(finalizetxn, orderID));
        // A reply of "OK" that lists no items is still treated as a failure.
        if (finalizetxn.result != "OK" || finalizetxn.items == null || finalizetxn.items.Count == 0)
        {
            this.m_checkOutFailed = true;
            yield break;
        }
        // Adds to the existing map rather than replacing it, so earlier purchases stay owned.
        Dictionary<string, int> items = this.m_items;
        if (items == null)
        {
            items = new System.Collections.Generic.Dictionary<string, int>();
        }
        foreach (PrilalioServices.FinalizeTxn.Item current in finalizetxn.items)
        {
            if (current.itemtype != null && current.itemtype != string.Empty)
            {
                items[current.itemtype] = 1;
            }
        }
        this.m_items = items;
        this.SaveItemsCache();
        yield break;
    }

    /// <summary>
    /// Claims a single offer by its presentation key without a payment transaction, then merges the
    /// granted items the same way FinalizeOrderImplementation does.
    /// </summary>
    private IEnumerator PurchaseFreeOfferImplementation(string offerName)
    {
        PigsManager.Offer offer;
        if (!this.m_offers.TryGetValue(offerName, out offer))
        {
            this.m_checkOutFailed = true;
            yield break;
        }
        PrilalioServices.FinalizeTxn finalizetxn = new PrilalioServices.FinalizeTxn();
        yield return StartCoroutine(Singleton<PrilalioServices>.instance.PostGratis(finalizetxn, offer.m_id));
        if (finalizetxn.result != "OK" || finalizetxn.items == null || finalizetxn.items.Count == 0)
        {
            this.m_checkOutFailed = true;
            yield break;
        }
        Dictionary<string, int> items = this.m_items;
        if (items == null)
        {
            items = new System.Collections.Generic.Dictionary<string, int>();
        }
        foreach (PrilalioServices.FinalizeTxn.Item current in finalizetxn.items)
        {
            if (current.itemtype != null && current.itemtype != string.Empty)
            {
                items[current.itemtype] = 1;
            }
        }
        this.m_items = items;
        this.SaveItemsCache();
        yield break;
    }

    /// <summary>
    /// Returns true when neither an item nor a DLC id is required, when the item is held with a
    /// non-zero count, or else when Steam reports the DLC as owned. The item path is tried first,
    /// so owning either one is enough.
    /// </summary>
    public bool OwnItem(string item, int dlc)
    {
        if ((item == null || item == string.Empty) && dlc == 0)
        {
            return true;
        }
        if (item != null && item != string.Empty)
        {
            int num = 0;
            if (this.m_items != null && this.m_items.TryGetValue(item, out num) && num != 0)
            {
                return true;
            }
        }
        if (dlc != 0)
        {
            // When Steam failed, DLC ownership cannot be checked, so it is reported as not owned.
            if (Singleton<SteamManager>.instance.Failed)
            {
                return false;
            }
            return Singleton<SteamManager>.instance.SteamInterface.Apps.IsSubscribedApp((uint)dlc);
        }
        else
        {
            // Reached only when an item was named, is not held, and no DLC id was given.
            return false;
        }
    }

    /// <summary>
    /// When initialised, this re-requests offers only if none were loaded. In the editor without
    /// initialisation, it fills offers and items from the "store" menu and saves them to the store
    /// file.
    /// </summary>
    public void CheckOffers()
    {
        if (this.m_initialized)
        {
            if (this.m_offers == null)
            {
                base.StartCoroutine(this.GetOffers());
            }
        }
        else if (Application.isEditor)
        {
            MenuDataStore.Menu menu = DataStoreManager.GetMenu("store");
            Dictionary<string, Offer> offers = new Dictionary<string, Offer>();
            Dictionary<string, int> items = new Dictionary<string, int>();
            if (menu != null)
            {
                // Walks two levels of sub-menus. Each second-level entry becomes an offer at 1.0
                // in a fixed currency and is also marked as owned.
                foreach (MenuDataStore.Menu current in menu.m_subMenus.Values)
                {
                    foreach (MenuDataStore.Menu current2 in current.m_subMenus.Values)
                    {
                        PigsManager.Offer value = default(PigsManager.Offer);
                        value.m_id = 0;
                        value.m_priceAmount = 1.0;
                        value.m_isDiscounted = 0;
                        value.m_undiscountedPriceAmount = 1.0;
                        value.m_presentationKey = current2.m_item.m_name;
                        value.m_currency = "EUR";
                        offers[value.m_presentationKey] = value;
                        items[value.m_presentationKey] = 1;
                    }
                }
            }
            this.m_offers = offers;
            this.m_items = items;
            PigsManager.PigsData pigsData = new PigsManager.PigsData();
            pigsData.m_offers = this.m_offers;
            pigsData.m_items = items;
            // Writes the file that a later non-editor Awake reads. Save errors are logged and the
            // stream is cancelled before it is closed.
            CloudStream cloudStream = Singleton<CloudManager>.instance.WriteFile(Application.persistentDataPath + "/store", false);
            try
            {
                DataSerializer.Serialize(cloudStream, false, 1024, GameState.FILE_VERSION, null, pigsData);
            }
            catch (Exception ex)
            {
                AllaNia.Error(LogLevel.Core, "Saving store data failed: " + ex.Message + "\n" + ex.StackTrace);
                cloudStream.Cancel();
            }
            finally
            {
                cloudStream.Close();
            }
        }
    }

    /// <summary>
    /// Returns whether the purchase coroutine started, which requires both loaded offers and
    /// initialisation. The outcome is reported later through CheckoutFailed.
    /// </summary>
    public bool PurchaseOffers(string[] offers)
    {
        this.m_checkOutFailed = false;
        if (this.m_offers != null && this.m_initialized)
        {
            base.StartCoroutine(this.PurchaseOffersImplementation(offers));
            return true;
        }
        return false;
    }

    public bool PurchaseFreeOffer(string offer)
    {
        this.m_checkOutFailed = false;
        if (this.m_offers != null && this.m_initialized)
        {
            base.StartCoroutine(this.PurchaseFreeOfferImplementation(offer));
            return true;
        }
        return false;
    }

    /// <summary>
    /// Rejects an unauthorised order or one for a different app id by setting the failure flag
    /// straight away, without contacting the service.
    /// </summary>
    public void FinalizeOrder(uint appid, ulong orderid, bool authorized)
    {
        if (!authorized || appid != Singleton<SteamManager>.instance.SteamInterface.AppID.AsUInt32 || !this.m_initialized)
        {
            this.m_checkOutFailed = true;
            return;
        }
        base.StartCoroutine(this.FinalizeOrderImplementation(orderid.ToString()));
    }
}
