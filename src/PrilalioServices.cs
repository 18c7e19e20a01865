/*
 * Client for the store web service. Each public coroutine builds a query, sends it through
 * HTTP_JSON and fills a caller-supplied reply object decoded from JSON. A reply whose result is
 * not "OK", including one left null after a transport or status failure, is logged, and callers
 * check result themselves. Awake must run first, because it sets the user agent, Steam user and
 * app ids, and catalogue name used in requests.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class PrilalioServices : Singleton<PrilalioServices>
{
    /// <summary>
    /// Reply classes whose field names match the JSON keys the decoder fills. A field stays null
    /// when its key is absent.
    /// </summary>
    public class OwnedItems
    {
        public class Item
        {
            public string itemtype;
            public long instanceid;
        }

        public string result;
        public List<Item> items;
    }

    public class UserInfo
    {
        public string result;
        public string country;
        public string currency;
    }

    public class Offers
    {
        public class Offer
        {
            public class Metadata
            {
                public string presentationKey;
                public bool isDiscounted;
                public Dictionary<string, double> basePrices;
            }

            public int id;
            public List<string> items;
            public Dictionary<string, double> prices;
            public Metadata metadata;
        }

        public string result;
        public List<Offer> offers;
    }

    public class InitTxn
    {
        public string result;
    }

    public class FinalizeTxn
    {
        public class Item
        {
            public string itemtype;
            public long instanceid;
        }

        public string result;
        public List<Item> items;
    }

    public class Feeds
    {
        public class Entry
        {
            public string title;
            public string url;
            public string img;
            public string timestamp;
            public long steam_appid;
            public int in_game_store_offer;
        }

        public string result;
        public List<Entry> entries;
    }

    private const string URL_INGAMESTORE = "http://shop-backend.example/adam";
    private const string URL_FEEDS = "http://shop-backend.example/head/feeds/cim2/feed.json";

    private const string NAME_GAME = "cim2";
    private const string NAME_CATALOGUE = "cim2";

    private const string URL_USERINFO = "http://shop-backend.example/adam/steamwallet/userinfo";
    private const string URL_INITTXN = "http://shop-backend.example/adam/steamwallet/inittxn";
    private const string URL_FINALIZETXN = "http://shop-backend.example/adam/steamwallet/finalizetxn";
    private const string URL_GRATIS = "http://shop-backend.example/adam/gratis";
    private const string URL_OFFERS = "http://shop-backend.example/adam/offers";
    private const string URL_OWNEDITEMS = "http://shop-backend.example/adam/owneditems/";

    /// <summary>
    /// The user and app ids stay null when Steam failed, and string.Format then writes them as
    /// empty text in queries.
    /// </summary>
    private string m_userAgent;
    private string m_userID;
    private string m_appID;
    private string m_catalog;

    public string UserAgent
    {
        get
        {
            return this.m_userAgent;
        }
    }

    private void Awake()
    {
        // Splits the packed version into major.minor.patch. For example, 1020300 gives
        // 1020300/1000000 = 1, 102 % 100 = 2 and 10203 % 100 = 3, so the agent is "cim2/1.2.3".
        this.m_userAgent = string.Format("{0}/{1}.{2}.{3}", "cim2", GameState.GAME_VERSION / 1000000U, GameState.GAME_VERSION / 10000U % 100U, GameState.GAME_VERSION / 100U % 100U);
        if (!Singleton<SteamManager>.instance.Failed)
        {
            this.m_userID = Singleton<SteamManager>.instance.SteamInterface.User.GetSteamID().AsUInt64.ToString();
            this.m_appID = Singleton<SteamManager>.instance.SteamInterface.AppID.AsUInt64.ToString();
        }
        this.m_catalog = "cim2";
        // A "-store-catalog=" argument overrides the default catalogue. Substring(15) drops that
        // 15-character prefix, and if several are given the last one wins.
        foreach (string arg in Environment.GetCommandLineArgs())
        {
            if (arg.StartsWith("-store-catalog="))
            {
                this.m_catalog = arg.Substring(15);
            }
        }
    }

    public IEnumerator GetOwnedItems(OwnedItems owneditems)
    {
        string query = string.Format("game={0}&universe={1}&userid={2}", "cim2", "steam", this.m_userID);
        yield return StartCoroutine(this.HTTP_JSON("GET", URL_OWNEDITEMS, query, owneditems, false, null));
        if (owneditems.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "owneditems failed: result = " + owneditems.result);
        }
        yield break;
    }

    public IEnumerator GetUserInfo(UserInfo userinfo)
    {
        string query = string.Format("steamid={0}", this.m_userID);
        yield return StartCoroutine(this.HTTP_JSON("GET", URL_USERINFO, query, userinfo, true, null));
        if (userinfo.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "userinfo failed: result = " + userinfo.result);
        }
        yield break;
    }

    public IEnumerator GetOffers(Offers offers)
    {
        // The catalogue is a path segment rather than a query, so this GET sends no query string.
        string url = string.Format("{0}/{1}", URL_OFFERS, this.m_catalog);
        yield return StartCoroutine(this.HTTP_JSON("GET", url, null, offers, false, null));
        if (offers.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "offers failed: result = " + offers.result);
        }
        yield break;
    }

    public IEnumerator PostInitTxn(InitTxn inittxn, string language, int[] offerIDs, string[] descriptions)
    {
        // The item count is sent along with indexed parameters so the server can pair each id with
        // its description.
        string query = string.Format("steamid={0}&appid={1}&language={2}&itemcount={3}", new object[]
        {
            this.m_userID,
            this.m_appID,
            language,
            offerIDs.Length
        });
        for (int i = 0; i < offerIDs.Length; i++)
        {
            // For two offers this appends itemid[0], description[0], itemid[1] and description[1].
            // Descriptions are URL-encoded because localised names can contain spaces and symbols.
            query += string.Format("&itemid[{0}]={1}&description[{0}]={2}", i, offerIDs[i], HTTP.URL.Encode(descriptions[i]));
        }
        yield return StartCoroutine(this.HTTP_JSON("POST", URL_INITTXN, query, inittxn, false, null));
        if (inittxn.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "initxn failed: result = " + inittxn.result);
        }
        yield break;
    }

    public IEnumerator PostFinalizeTxn(FinalizeTxn finalizetxn, string orderID)
    {
        string query = string.Format("appid={0}&orderid={1}", this.m_appID, orderID);
        yield return StartCoroutine(this.HTTP_JSON("POST", URL_FINALIZETXN, query, finalizetxn, false, null));
        if (finalizetxn.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "finalizetxn failed: result = " + finalizetxn.result);
        }
        yield break;
    }

    public IEnumerator PostGratis(FinalizeTxn finalizetxn, int offerID)
    {
        string query = string.Format("universe={0}&userid={1}&offer={2}", "steam", this.m_userID, offerID);
        yield return StartCoroutine(this.HTTP_JSON("POST", URL_GRATIS, query, finalizetxn, false, null));
        if (finalizetxn.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "gratis failed: result = " + finalizetxn.result);
        }
        yield break;
    }

    public IEnumerator GetFeeds(Feeds feeds)
    {
        string languages = Locale.GetCurrentLocaleCode();
        // Asks for the current locale with English as a fallback, for example "de, en". English
        // alone is sent unchanged.
        if (languages != "en")
        {
            languages = string.Format("{0}, {1}", languages, "en");
        }
        yield return StartCoroutine(this.HTTP_JSON("GET", URL_FEEDS, null, feeds, true, languages));
        if (feeds.result != "OK")
        {
            AllaNia.Error(LogLevel.Core, "feeds failed: result = " + feeds.result);
        }
        yield break;
    }

    /// <summary>
    /// Sends one request and decodes the body into result only on success. GET puts the query in
    /// the URL, and POST sends it as the body.
    /// </summary>
    private IEnumerator HTTP_JSON(string method, string url, string query, object result, bool useCache, string languages)
    {
        if (method == "GET" && query != null)
        {
            url = url + "?" + query;
        }
        HTTP.Request request = new HTTP.Request(method, url);
        request.headers.Set("User-Agent", this.m_userAgent);
        request.headers.Set("Accepts", "application/json");
        request.headers.Set("Connection", "close");
        if (languages != null)
        {
            request.headers.Set("Accept-Language", languages);
        }
        if (method == "POST" && query != null)
        {
            request.Text = query;
        }
        request.useCache = false;
        request.Send();
        // Polls once per frame until the request finishes, so the calling coroutine does not
        // resume until the reply or error is in.
        while (!request.isDone)
        {
            yield return new WaitForEndOfFrame();
        }
        // On an exception or any status other than 200 or 304, the error is logged and result is
        // left untouched, so its result field stays as it was.
        if (request.exception != null)
        {
            AllaNia.Error(LogLevel.Core, method + " failed: " + request.exception.Message + "\n" + request.exception.StackTrace);
        }
        else if (request.response.status != 200 && request.response.status != 304)
        {
            AllaNia.Error(LogLevel.Core, method + " failed: Status code = " + request.response.status);
        }
        else
        {
            HTTP.JsonSerializer.Decode(result, request.response.Text);
        }
        yield break;
    }
}
