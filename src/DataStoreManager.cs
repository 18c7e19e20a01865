/*
 * Keeps one array per data-store kind and builds name-keyed lookup dictionaries from them. Awake
 * builds the dictionaries from the arrays assigned in the editor. AddDataStore and RemoveDataStore
 * replace an array with a resized copy and, when asked, rebuild every dictionary through
 * RefreshSearchData. The Get methods read only the dictionaries, so a store added or removed with
 * refreshNow false is not seen by lookups until RefreshSearchData runs. Every static member
 * reaches the data through the inherited instance property.
 */
using UnityEngine;
using System.Collections.Generic;

public class DataStoreManager : SingletonGameObject<DataStoreManager>
{
	// Data store arrays

	// These are left selectable in the editor

	public RoadTypeDataStore[]      		m_roadTypeDataStores;	
	public TextureDataStore[]       		m_textureDataStores;	
	public BrushDataStore[]         		m_brushDataStores;
	public PlaceableDataStore[]     		m_placeableDataStores;
	public VehicleDataStore[]       		m_vehicleDataStores;	
	public VehicleTypeDataStore[]   		m_vehicleTypeDataStores;
	public CharacterDataStore[]     		m_characterDataStores;	
	public MenuDataStore[]          		m_menuDataStores;
	public PersonDataStore[]          		m_personDataStores;
	public AudioDataStore[]				    m_audioDataStores;
	public AtlasDataStore[]					m_atlasDataStores;
	public CampaignDataStore[]              m_campaignDataStores;

	// Search Dictionaries

	Dictionary<string, TextureDataStore.TextureInfo> 	m_textures;
	Dictionary<string,PlaceableObject> 					m_placeableObjects;	
	Dictionary<string,RoadTypeDataStore.RoadTypeInfo> 	m_roadTypes;
	Dictionary<string,VehicleObject> 					m_vehicles;
	Dictionary<string,VehicleTypeObject> 				m_vehicleTypes;
	Dictionary<string,CharacterObject> 					m_characters;
	Dictionary<string, MenuDataStore.Menu>				m_menus;
	Dictionary<string, PersonDataStore.PersonInfo>		m_persons;
	Dictionary<string, AudioDataStore.AudioInfo>		m_audio;
	Dictionary<string, UIAtlas>							m_atlases;
	Dictionary<string, CampaignDataStore.CampaignInfo>  m_campaigns;

	/// <summary>
	/// These return the live arrays. An add or remove swaps in a new array, so a reference taken
	/// earlier keeps the old contents.
	/// </summary>
	static public RoadTypeDataStore[] 		roadTypeDataStores 	{ get { return instance.m_roadTypeDataStores; } }
	static public TextureDataStore[]       	textureDataStores  	{ get { return instance.m_textureDataStores; } }
	static public BrushDataStore[] 		    brushDataStores  	{ get { return instance.m_brushDataStores; } }
	static public PlaceableDataStore[]     	placeableDataStores { get { return instance.m_placeableDataStores; } }
	static public VehicleDataStore[]       	vehicleDataStores  	{ get { return instance.m_vehicleDataStores; } }
	static public VehicleTypeDataStore[]   	vehicleTypeDataStores  	{ get { return instance.m_vehicleTypeDataStores; } }
	static public CharacterDataStore[]     	characterDataStores { get { return instance.m_characterDataStores; } }
	static public MenuDataStore[]          	menuDataStores 		{ get { return instance.m_menuDataStores; } }
	static public PersonDataStore[]         personDataStores 	{ get { return instance.m_personDataStores; } }
	static public AudioDataStore[]			audioDataStores		{ get { return instance.m_audioDataStores; } }
	static public AtlasDataStore[]			atlasDataStores		{ get { return instance.m_atlasDataStores; } }
	static public CampaignDataStore[]       campaignDataStores	{ get { return instance.m_campaignDataStores; } }

	/// <summary>
	/// Lookups made before this runs find the dictionaries still null.
	/// </summary>
	void Awake()
	{
		InternalRefreshSearchData();
	}

	/// <summary>
	/// Picks the target array by testing the runtime type of ds against each store kind in turn. An
	/// unmatched type is only logged, with the current stack trace, and the arrays stay as they
	/// were. Passing refreshNow false lets a caller add several stores and rebuild once at the end.
	/// A null ds matches no kind and throws at ds.GetType() in the error branch.
	/// </summary>
	static public void AddDataStore(DataStore ds, bool refreshNow)
	{
		if(ds is RoadTypeDataStore)
			InternalAddDataStore<RoadTypeDataStore>(ref instance.m_roadTypeDataStores, ds as RoadTypeDataStore);
		else if(ds is TextureDataStore)
			InternalAddDataStore<TextureDataStore>(ref instance.m_textureDataStores, ds as TextureDataStore);
		else if(ds is BrushDataStore)
			InternalAddDataStore<BrushDataStore>(ref instance.m_brushDataStores, ds as BrushDataStore);
		else if(ds is PlaceableDataStore)
			InternalAddDataStore<PlaceableDataStore>(ref instance.m_placeableDataStores, ds as PlaceableDataStore);
		else if(ds is VehicleDataStore)
			InternalAddDataStore<VehicleDataStore>(ref instance.m_vehicleDataStores, ds as VehicleDataStore);
		else if(ds is VehicleTypeDataStore)
			InternalAddDataStore<VehicleTypeDataStore>(ref instance.m_vehicleTypeDataStores, ds as VehicleTypeDataStore);
		else if(ds is CharacterDataStore)
			InternalAddDataStore<CharacterDataStore>(ref instance.m_characterDataStores, ds as CharacterDataStore);
		else if(ds is MenuDataStore)
			InternalAddDataStore<MenuDataStore>(ref instance.m_menuDataStores, ds as MenuDataStore);
		else if(ds is PersonDataStore)
			InternalAddDataStore<PersonDataStore>(ref instance.m_personDataStores, ds as PersonDataStore);
		else if(ds is AudioDataStore)
			InternalAddDataStore<AudioDataStore>(ref instance.m_audioDataStores, ds as AudioDataStore);
		else if(ds is AtlasDataStore)
			InternalAddDataStore<AtlasDataStore>(ref instance.m_atlasDataStores, ds as AtlasDataStore);
		else if(ds is CampaignDataStore)
			InternalAddDataStore<CampaignDataStore>(ref instance.m_campaignDataStores, ds as CampaignDataStore);
		else
			AllaNia.Error(LogLevel.Core, "Unknown data store type: " + ds.GetType().ToString() + "\n" + System.Environment.StackTrace);

		// This rebuilds every dictionary, not only the one for this store's kind.
		if(refreshNow)
			RefreshSearchData();
	}

	/// <summary>
	/// Uses the same dispatch as AddDataStore. The store must be in its array exactly once, as
	/// InternalRemoveDataStore requires.
	/// </summary>
	static public void RemoveDataStore(DataStore ds, bool refreshNow)
	{
		if(ds is RoadTypeDataStore)
			InternalRemoveDataStore<RoadTypeDataStore>(ref instance.m_roadTypeDataStores, ds as RoadTypeDataStore);
		else if(ds is TextureDataStore)
			InternalRemoveDataStore<TextureDataStore>(ref instance.m_textureDataStores, ds as TextureDataStore);
		else if(ds is BrushDataStore)
			InternalRemoveDataStore<BrushDataStore>(ref instance.m_brushDataStores, ds as BrushDataStore);
		else if(ds is PlaceableDataStore)
			InternalRemoveDataStore<PlaceableDataStore>(ref instance.m_placeableDataStores, ds as PlaceableDataStore);
		else if(ds is VehicleDataStore)
			InternalRemoveDataStore<VehicleDataStore>(ref instance.m_vehicleDataStores, ds as VehicleDataStore);
		else if(ds is VehicleTypeDataStore)
			InternalRemoveDataStore<VehicleTypeDataStore>(ref instance.m_vehicleTypeDataStores, ds as VehicleTypeDataStore);
		else if(ds is CharacterDataStore)
			InternalRemoveDataStore<CharacterDataStore>(ref instance.m_characterDataStores, ds as CharacterDataStore);
		else if(ds is MenuDataStore)
			InternalRemoveDataStore<MenuDataStore>(ref instance.m_menuDataStores, ds as MenuDataStore);
		else if(ds is PersonDataStore)
			InternalRemoveDataStore<PersonDataStore>(ref instance.m_personDataStores, ds as PersonDataStore);
		else if(ds is AudioDataStore)
			InternalRemoveDataStore<AudioDataStore>(ref instance.m_audioDataStores, ds as AudioDataStore);
		else if(ds is AtlasDataStore)
			InternalRemoveDataStore<AtlasDataStore>(ref instance.m_atlasDataStores, ds as AtlasDataStore);
		else if(ds is CampaignDataStore)
			InternalRemoveDataStore<CampaignDataStore>(ref instance.m_campaignDataStores, ds as CampaignDataStore);
		else
			AllaNia.Error(LogLevel.Core, "Unknown data store type: " + ds.GetType().ToString() + "\n" + System.Environment.StackTrace);

		if(refreshNow)
			RefreshSearchData();
	}

	/// <summary>
	/// Grows the array by one. For a length-2 array, a length-3 copy is made and ds lands at index
	/// 2, then the ref parameter swaps the manager's field to the copy. Duplicates are not checked,
	/// and a store with entries that is added twice makes the next refresh throw when
	/// Dictionary.Add meets its keys again.
	/// </summary>
	static void InternalAddDataStore<T>(ref T[] dss, T ds) where T : DataStore
	{
		T[] temp = new T[dss.Length + 1];
		dss.CopyTo(temp, 0);
		temp[dss.Length] = ds;
		dss = temp;
	}

	/// <summary>
	/// Builds a copy one element shorter, skipping every element that equals ds. If ds is absent,
	/// the loop writes one more element than the copy holds and throws IndexOutOfRangeException. If
	/// ds appears twice, the last slot stays null. On an empty array, the negative size throws
	/// before the loop runs.
	/// </summary>
	static void InternalRemoveDataStore<T>(ref T[] dss, T ds) where T : DataStore
	{
		T[] temp = new T[dss.Length - 1];

		int inc = 0;
		for(int i=0; i < dss.Length; ++i)
			if(dss[i] != ds)
				temp[inc++] = dss[i];

		dss = temp;
	}

	/// <summary>
	/// Replaces each dictionary with a fresh one filled from the current arrays, so removed stores
	/// drop out. Keys go in through Dictionary.Add, so a key repeated within or across the stores
	/// of one kind throws ArgumentException. That stops the rebuild, leaving the current dictionary
	/// partly filled and the later ones as they were.
	/// </summary>
	void InternalRefreshSearchData()
	{
		// Texture infos

		m_textures = new Dictionary<string, TextureDataStore.TextureInfo>();
		for(int ds = 0; ds < m_textureDataStores.Length; ++ds)
		{
			TextureDataStore dataStore = m_textureDataStores[ds];
			int count = dataStore.m_texturesInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				TextureDataStore.TextureInfo info = dataStore.m_texturesInfo[i];
				m_textures.Add(info.m_name, info);
			}
		}

		// Placeables

		m_placeableObjects = new Dictionary<string, PlaceableObject>();
		// Placeables are read through GetItemCount and GetItem and keyed by the PlaceableObject's
		// own m_id, not by a name field.
		for(int ds = 0; ds < m_placeableDataStores.Length; ++ds)
		{
			PlaceableDataStore store = m_placeableDataStores[ds];
			int count = store.GetItemCount();
			
			for(var i = 0; i < count; i++)
			{
				PlaceableDataStore.PlaceableInfo info = store.GetItem(i);
				m_placeableObjects.Add(info.m_gameObject.m_id, info.m_gameObject);
			}
		}

		// Road types

		m_roadTypes = new Dictionary<string, RoadTypeDataStore.RoadTypeInfo>();
		for(int ds = 0; ds < m_roadTypeDataStores.Length; ++ds)
		{
			RoadTypeDataStore dataStore = m_roadTypeDataStores[ds];
			int count = dataStore.m_roadTypeInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				RoadTypeDataStore.RoadTypeInfo info = dataStore.m_roadTypeInfo[i];
				m_roadTypes.Add(info.m_name, info);
			}
		}

		// Vehicles

		m_vehicles = new Dictionary<string, VehicleObject>();
		// Vehicles and characters are stored as their prefab objects, keyed by the prefab's m_id,
		// and the info wrapper is not kept.
		for(int ds = 0; ds < m_vehicleDataStores.Length; ++ds)
		{
			VehicleDataStore dataStore = m_vehicleDataStores[ds];
			int count = dataStore.m_vehicleInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				VehicleDataStore.VehicleInfo info = dataStore.m_vehicleInfo[i];
				m_vehicles.Add(info.m_vehiclePrefab.m_id, info.m_vehiclePrefab);
			}
		}

		// VehicleTypes

		m_vehicleTypes = new Dictionary<string, VehicleTypeObject>();
		// This counter runs across all vehicle-type stores. With three types in the first store
		// and two in the second, m_loadIndex is set to 0, 1, 2 and then 3, 4. It is rewritten on
		// every refresh, so adding or removing a store earlier in the array shifts the indices of
		// the types after it.
		int vehicleTypeLoadIndex = 0;
		for(int ds = 0; ds < m_vehicleTypeDataStores.Length; ++ds)
		{
			VehicleTypeDataStore dataStore = m_vehicleTypeDataStores[ds];
			int count = dataStore.m_vehicleTypeInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				VehicleTypeDataStore.VehicleTypeInfo info = dataStore.m_vehicleTypeInfo[i];

				info.m_typeObject.m_loadIndex = vehicleTypeLoadIndex++;
				m_vehicleTypes.Add(info.m_typeObject.m_id, info.m_typeObject);
			}
		}

		// Characters

		m_characters = new Dictionary<string, CharacterObject>();
		for(int ds = 0; ds < m_characterDataStores.Length; ++ds)
		{
			CharacterDataStore dataStore = m_characterDataStores[ds];
			int count = dataStore.m_characterInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				CharacterDataStore.CharacterInfo info = dataStore.m_characterInfo[i];
				m_characters.Add(info.m_characterPrefab.m_id, info.m_characterPrefab);
			}
		}

		// Menus

		m_menus = new Dictionary<string, MenuDataStore.Menu>();
		// Builds one tree per top-level menu name. The optional tiers m_subMenu1 and m_subMenu2
		// add branch nodes, created on first use. Each item becomes a leaf Menu holding m_item
		// under the deepest tier present. For menu A, subMenu1 B, subMenu2 equal to string.Empty
		// and name C, the leaf lands at m_menus[A].m_subMenus[B].m_subMenus[C].
		for(int ds = 0; ds < m_menuDataStores.Length; ++ds)
		{
			MenuDataStore dataStore = m_menuDataStores[ds];
			int count = dataStore.m_menuItemInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				MenuDataStore.MenuItemInfo info = dataStore.m_menuItemInfo[i];

				// Get the require entry for the menu hierarchy, create it if its not there
				MenuDataStore.Menu root;
				if(m_menus.TryGetValue(info.m_menu, out root) == false)
				{
					root = new MenuDataStore.Menu();
					m_menus.Add(info.m_menu, root);
				}

				// A tier equal to string.Empty is skipped, so when only m_subMenu2 is set, its
				// branch hangs directly under the top-level node.
				if(info.m_subMenu1 != string.Empty)
				{
					// If there are no sub-menus for this item, create them
					if(root.m_subMenus == null)
						root.m_subMenus = new Dictionary<string, MenuDataStore.Menu>();

					// Find the first tier sub-menu
					MenuDataStore.Menu sub;
					if(root.m_subMenus.TryGetValue(info.m_subMenu1, out sub) == false)
					{
						sub = new MenuDataStore.Menu();
						root.m_subMenus.Add(info.m_subMenu1, sub);
					}

					// Swap out to be the 'root'
					root = sub;
				}

				if(info.m_subMenu2 != string.Empty)
				{
					// If there are no sub-menus for this item, create them
					if(root.m_subMenus == null)
						root.m_subMenus = new Dictionary<string, MenuDataStore.Menu>();

					// Find the second tier sub-menu for the new root
					MenuDataStore.Menu sub;
					if(root.m_subMenus.TryGetValue(info.m_subMenu2, out sub) == false)
					{
						sub = new MenuDataStore.Menu();
						root.m_subMenus.Add(info.m_subMenu2, sub);
					}

					// Swap out to be the 'root'
					root = sub;
				}

				// Adding the items to the hierarchy
				MenuDataStore.Menu item = new MenuDataStore.Menu();
				item.m_item = info;

				// If there are no sub-menus for this item, create them
				if (root.m_subMenus == null)
					root.m_subMenus = new Dictionary<string, MenuDataStore.Menu>();

				// Item names must be unique within their parent node or Add throws, and a name
				// matching a branch under the same parent collides too.
				root.m_subMenus.Add(info.m_name, item);
			}
		}
		// Persons

		m_persons = new Dictionary<string, PersonDataStore.PersonInfo>();
		for(int ds = 0; ds < m_personDataStores.Length; ++ds)
		{
			PersonDataStore dataStore = m_personDataStores[ds];
			int count = dataStore.m_personInfo.Length;
			for(int i = 0; i < count; ++i)
			{
				PersonDataStore.PersonInfo info = dataStore.m_personInfo[i];
				m_persons.Add(info.m_name, info);
			}
		}

		// Audio

		m_audio = new Dictionary<string, AudioDataStore.AudioInfo>();
		for (int ds = 0; ds < m_audioDataStores.Length; ++ds)
		{
			AudioDataStore dataStore = m_audioDataStores[ds];
			int count = dataStore.m_audioInfo.Length;

			for (int i = 0; i < count; ++i)
			{
				AudioDataStore.AudioInfo info = dataStore.m_audioInfo[i];
				m_audio.Add(info.m_name, info);
			}
		}

		// Atlases

		m_atlases = new Dictionary<string, UIAtlas>();
		for (int ds = 0; ds < m_atlasDataStores.Length; ++ds)
		{
			AtlasDataStore dataStore = m_atlasDataStores[ds];
			int count = dataStore.m_atlasInfo.Length;

			for (int i = 0; i < count; ++i)
			{
				AtlasDataStore.AtlasInfo info = dataStore.m_atlasInfo[i];

				// An atlas goes in once for every sprite it contains, so the key is a sprite name
				// and the value is the atlas holding it. A sprite name that appears in two atlases
				// throws.
				List<UIAtlas.Sprite> spriteList = info.m_atlas.spriteList;
				for (int j = 0; j < spriteList.Count; ++j)
					m_atlases.Add(spriteList[j].name, info.m_atlas);
			}
		}

		// Campaigns

		m_campaigns = new Dictionary<string, CampaignDataStore.CampaignInfo>();
		for (int ds = 0; ds < m_campaignDataStores.Length; ++ds)
		{
			CampaignDataStore dataStore = m_campaignDataStores[ds];
			int count = dataStore.m_campaignInfo.Length;

			for (int i = 0; i < count; ++i)
			{
				CampaignDataStore.CampaignInfo campaignInfo = dataStore.m_campaignInfo[i];
				m_campaigns.Add(campaignInfo.m_name, campaignInfo);
			}
		}
	}

	/// <summary>
	/// Call this after adding or removing stores with refreshNow false. It rebuilds every kind, not
	/// only the one that changed.
	/// </summary>
	static public void RefreshSearchData()
	{
		instance.InternalRefreshSearchData();
	}

	static public string MatchTreePrototype(TreePrototype tp)
	{
		return instance.InternalMatchTreePrototype(tp);
	}

	/// <summary>
	/// Scans all placeables in a line, comparing the prototype's prefab with each PlaceableObject's
	/// gameObject. It returns the first matching m_id, or string.Empty when none match. If two
	/// placeables share one prefab, which id comes back follows the dictionary's enumeration order.
	/// </summary>
	public string InternalMatchTreePrototype(TreePrototype tp)
	{
		foreach(PlaceableObject po in m_placeableObjects.Values)
			if(tp.prefab == po.gameObject)
				return po.m_id;
	
		return string.Empty;
	}

	/// <summary>
	/// Each Get method does one TryGetValue, so an unknown id yields the out value's default, null
	/// for the classes shown, instead of throwing. A null id throws ArgumentNullException.
	/// </summary>
	static public TextureDataStore.TextureInfo GetTextureInfo(string id)
	{
		TextureDataStore.TextureInfo info;
		instance.m_textures.TryGetValue(id, out info);
		return info;
	}

	static public PlaceableObject GetPlaceablePrefab(string id)
	{
		PlaceableObject gameObject;
		instance.m_placeableObjects.TryGetValue(id, out gameObject);
		return gameObject;
	}

	static public RoadTypeDataStore.RoadTypeInfo GetRoadTypeInfo(string id)
	{
		RoadTypeDataStore.RoadTypeInfo info;
		instance.m_roadTypes.TryGetValue(id, out info);
		return info;
	}

	static public VehicleObject GetVehicleInfo(string id)
	{
		VehicleObject info;
		instance.m_vehicles.TryGetValue(id, out info);
		return info;
	}

	static public VehicleTypeObject GetVehicleTypeInfo(string id)
	{
		VehicleTypeObject info;
		instance.m_vehicleTypes.TryGetValue(id, out info);
		return info;
	}

	static public CharacterObject GetCharacterInfo(string id)
	{
		CharacterObject info;
		instance.m_characters.TryGetValue(id, out info);
		return info;
	}

	/// <summary>
	/// Returns only the top-level node for a menu name, and its tiers and items are reached through
	/// m_subMenus.
	/// </summary>
	static public MenuDataStore.Menu GetMenu(string id)
	{
		MenuDataStore.Menu menu;
		instance.m_menus.TryGetValue(id, out menu);

		return menu;
	}

	static public PersonDataStore.PersonInfo GetPersonInfo(string id)
	{
		PersonDataStore.PersonInfo info;
		instance.m_persons.TryGetValue(id, out info);
		return info;
	}

	static public AudioDataStore.AudioInfo GetAudioInfo(string id)
	{
		AudioDataStore.AudioInfo info;
		instance.m_audio.TryGetValue(id, out info);
		return info;
	}

	/// <summary>
	/// id is a sprite name, and the result is the atlas that contains that sprite.
	/// </summary>
	static public UIAtlas GetAtlasInfo(string id)
	{
		UIAtlas info;
		instance.m_atlases.TryGetValue(id, out info);
		return info;
	}

	static public CampaignDataStore.CampaignInfo GetCampaignInfo(string id)
	{
		CampaignDataStore.CampaignInfo info;
		instance.m_campaigns.TryGetValue(id, out info);
		return info;
	}
}
