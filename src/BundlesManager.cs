/*
 * Loads and unloads asset bundles by group, one bundle at a time, and registers the DataStore
 * objects each bundle holds with DataStoreManager. SetGroups builds a queue from the .bundle files
 * in each group folder and can unload bundles outside the new set. Update then starts a LoadBundle
 * coroutine for the next queued name whenever none is running. When the queue is done, Update
 * releases shared bundle files and refreshes search data. Progress and Complete report on this
 * cycle, and SetGroups throws until Complete is true again.
 */
using UnityEngine;
using System.IO;
using System.Collections;
using System.Collections.Generic;

public class BundlesManager : Singleton<BundlesManager>
{
	/// <summary>
	/// m_bundle is kept non-null only for bundles held open; m_dataStoreBundle lists the stores to
	/// remove on unload.
	/// </summary>
	private struct BundleData
	{
		public AssetBundle m_bundle;
		public DataStoreBundle m_dataStoreBundle;
	}

	/// <summary>
	/// Keyed by "group/file name" without extension, the same string FindBundles builds and
	/// LoadBundle turns back into a path.
	/// </summary>
	private Dictionary<string, BundleData> m_loadedBundles = new Dictionary<string, BundleData>();
	private List<string> m_toLoad = new List<string>();
	/// <summary>
	/// True from SetGroups until the queue is finished; SetGroups refuses to run while it is set.
	/// </summary>
	private bool m_loading;
	/// <summary>
	/// True while a LoadBundle coroutine runs, so Update starts only one at a time.
	/// </summary>
	private bool m_bundleLoading;
	/// <summary>
	/// Next queue position, which also counts finished bundles for Progress.
	/// </summary>
	private int m_loadIndex;

	private WWW m_download;
	private AssetBundleRequest m_request;

	public static void SetGroups(string[] value, bool unload)
	{
    	if (instance.m_loading)
			throw new System.Exception("Cannot set bundle groups while loading!");
		instance.InternalSetGroups(value, unload);
	}

	/// <summary>
	/// Each bundle counts as one unit, half for the download and half for the asset request. For
	/// example, with 4 queued bundles, index 1 and download progress 0.6, the result is (1 + 0.3) /
	/// 4 = 0.325. Max(1) keeps an empty queue from dividing by zero.
	/// </summary>
	public static float Progress
	{
		get
		{
			if (instance.m_loading)
			{
				float progress = (float)instance.m_loadIndex;
				if (instance.m_download != null)
					progress += instance.m_download.progress * 0.5f;
				if (instance.m_request != null)
					progress += 0.5f + instance.m_request.progress * 0.5f;
				return Mathf.Clamp(progress / Mathf.Max(1f, (float)instance.m_toLoad.Count), 0f, 1f);
			}
			return 1f;
		}
	}

	public static bool Complete
	{
		get
		{
			return !instance.m_loading;
		}
	}

	void Awake()
	{
	}

	/// <summary>
	/// Starts the next queued load when the previous coroutine has cleared m_bundleLoading. Once
	/// the index passes the end, it finishes the cycle.
	/// </summary>
	void Update()
	{
		if (m_loading && !m_bundleLoading)
		{
			if (m_loadIndex < m_toLoad.Count)
			{
				string bundleName = m_toLoad[m_loadIndex];
				m_bundleLoading = true;
				StartCoroutine(LoadBundle(bundleName));
			}
			else
			{
				UnloadSharedBundles();
				m_toLoad.Clear();
				m_loadIndex = 0;
				DataStoreManager.RefreshSearchData();
				m_loading = false;
			}
		}
	}

	/// <summary>
	/// Shared bundles are queued ahead of all others. Outside the editor, an already loaded shared
	/// bundle is queued again as well.
	/// </summary>
	void InternalSetGroups(string[] groups, bool unload)
	{
		m_toLoad.Clear();
		m_loadIndex = 0;
		m_loading = true;
		Dictionary<string, int> bundles = new Dictionary<string, int>();
		List<string> toUnload = new List<string>();
		foreach (string group in groups)
			FindBundles(group, bundles);
		// The unload list is taken before loading starts, comparing the loaded set with the newly
		// found names.
		if (unload)
		{
			foreach (string bundle in m_loadedBundles.Keys)
			{
				if (!bundles.ContainsKey(bundle))
					toUnload.Add(bundle);
			}
		}
		int numBundlesToLoad = 0;
		int numBundlesToUnload = 0;
		foreach (string bundle in bundles.Keys)
		{
			if (bundle.EndsWith("Shared"))
			{
				if (!m_loadedBundles.ContainsKey(bundle))
				{
					numBundlesToLoad++;
					m_toLoad.Add(bundle);
				}
				else if (!Application.isEditor)
				{
					// To ensure GeneratedTextures are on GPU
					m_toLoad.Add(bundle);
				}
			}
		}
		foreach (string bundle in bundles.Keys)
		{
			if (!bundle.EndsWith("Shared") && !m_loadedBundles.ContainsKey(bundle))
			{
				numBundlesToLoad++;
				m_toLoad.Add(bundle);
			}
		}
		if (unload)
		{
			foreach (string bundle in toUnload)
			{
				numBundlesToUnload++;
				UnloadBundle(bundle);
			}
		}
		// Nothing new to load ends the cycle at once, and search data is refreshed only if
		// something was unloaded.
		if (numBundlesToLoad == 0)
		{
			m_toLoad.Clear();
			m_loadIndex = 0;
			if (numBundlesToUnload != 0)
				DataStoreManager.RefreshSearchData();
			m_loading = false;
		}
	}

	/// <summary>
	/// Adds "group/name" for each .bundle file, sorted by file name, and skips a missing folder
	/// silently. A name already in the dictionary, such as from a group passed twice, makes Add
	/// throw.
	/// </summary>
	void FindBundles(string group, Dictionary<string, int> bundles)
	{
		try
		{
			DirectoryInfo dirInfo = new DirectoryInfo(Application.dataPath + "/Data/Bundles/" + group);
			FileInfo[] files = dirInfo.GetFiles("*.bundle");
			System.Array.Sort(files, new FileInfoSort());
			foreach (FileInfo fi in files)
			{
				string name = System.IO.Path.GetFileNameWithoutExtension(fi.Name);
				bundles.Add(group + '/' + name, 0);
			}
		}
		catch (DirectoryNotFoundException)
		{
		}
	}


	/// <summary>
	/// Removes the bundle's data stores, then calls Unload(true), which also destroys assets loaded
	/// from it.
	/// </summary>
	void UnloadBundle(string name)
	{
		BundleData data;
		if (m_loadedBundles.TryGetValue(name, out data))
		{
			AllaNia.Log(LogLevel.Core, "Unloading asset bundle: " + name);
			foreach (DataStore ds in data.m_dataStoreBundle.m_dataStores)
				DataStoreManager.RemoveDataStore(ds, false);
			if (data.m_bundle != null)
			{
				data.m_bundle.Unload(true);
				data.m_bundle = null;
			}
			m_loadedBundles.Remove(name);
		}
	}

	/// <summary>
	/// Runs after the queue finishes. Outside the editor, it calls Unload(false) on the held bundle
	/// of each queued name, keeping loaded assets.
	/// </summary>
	void UnloadSharedBundles()
	{
		foreach (string name in m_toLoad)
		{
			BundleData data;
			if (m_loadedBundles.TryGetValue(name, out data))
			{
				if ((data.m_bundle != null) && !Application.isEditor)
					data.m_bundle.Unload(false);
				data.m_bundle = null;
			}
		}
	}

	public class FileInfoSort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return string.Compare(((FileInfo)x).Name, ((FileInfo)y).Name);
		}
	}

	IEnumerator LoadBundle(string name)
	{
		AllaNia.Log(LogLevel.Core, "Loading asset bundle: " + name);
		string dl = "file://" + Application.dataPath + "/Data/Bundles/" + name + ".bundle";
		WWW download = new WWW(dl);
		m_download = download;
		yield return download;
		m_download = null;
		AssetBundle assetBundle = download.assetBundle;
		if (assetBundle != null)
		{
			string assetName = System.IO.Path.GetFileName(name);
			AssetBundleRequest request = assetBundle.LoadAsync(assetName, typeof(DataStoreBundle));
			m_request = request;
			yield return request;
			DataStoreBundle dsb = (DataStoreBundle)request.asset;
			if (!m_loadedBundles.ContainsKey(name))
			{
				BundleData data = new BundleData();
				// Only editor runs and Shared bundles keep the bundle open; others are unloaded
				// right after their stores are added.
				data.m_bundle = Application.isEditor || name.EndsWith("Shared") ? assetBundle : null;
				data.m_dataStoreBundle = dsb;
				m_loadedBundles.Add(name, data);
				foreach (DataStore ds in dsb.m_dataStores)
					DataStoreManager.AddDataStore(ds, false);
				if (data.m_bundle == null) // get textures etc onto the graphics card before unloading the bundle
					assetBundle.Unload(false);
			}
			else
			{
				assetBundle.Unload(false);
			}
			download.Dispose();
		}
		// These lines run even when the download yielded no bundle, so a failed load still
		// advances the queue.
		m_request = null;
		m_bundleLoading = false;
		m_loadIndex++;
	}
}
