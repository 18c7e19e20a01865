/*
 * Dialog for buying vehicles of one type into a depot of the player's company. CreateInstance
 * fixes the type and the depot, then Refresh builds the depot, sort and class dropdowns.
 * RefreshVehicles fills the grid with owned vehicles of that type, sorted by the chosen comparer.
 * It also records the min and max of each stat so VehicleShopItem can color its values. Items call
 * SelectVehicle, which updates the total price label. OnPurchase checks money, records stats and
 * queues one SetVehicleAction per vehicle with the lowest free vehicle numbers. It then sets the
 * action manager's local lock and destroys the dialog.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class VehicleShopDialog : DialogWindow
{
	/// <summary>
	/// Each comparer subtracts the keys, which sorts the list in ascending order of that key.
	/// </summary>
	public class CapacitySort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return ((VehicleObject)x).GetCapacity() - ((VehicleObject)y).GetCapacity();
		}
	}

	public class PriceSort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return ((VehicleObject)x).m_price - ((VehicleObject)y).m_price;
		}
	}

	public class QualitySort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return ((VehicleObject)x).m_quality - ((VehicleObject)y).m_quality;
		}
	}

	public class AccelerationSort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return ((VehicleObject)x).m_acceleration - ((VehicleObject)y).m_acceleration;
		}
	}

	public class EnergySort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			// Energy order uses fuel plus electricity consumption, the same sum RefreshVehicles
			// uses for its consumption range.
			return ((VehicleObject)x).m_fuelConsumption + ((VehicleObject)x).m_electricityConsumption - ((VehicleObject)y).m_fuelConsumption - ((VehicleObject)y).m_electricityConsumption;
		}
	}

	public class MaintenanceSort : IComparer
	{
		int IComparer.Compare(object x, object y)
		{
			return ((VehicleObject)x).m_maintenanceRequirement - ((VehicleObject)y).m_maintenanceRequirement;
		}
	}

	[NonSerialized]
	private GameState m_gameState;

	[NonSerialized]
	private PlayerBase m_player;

	[NonSerialized]
	public VehicleTypeObject m_type;

	[NonSerialized]
	public DepotData m_depot;

	[NonSerialized]
	public VehicleObject m_selectedVehicle;

	public ControlGrid m_vehicleGrid;

	public DialogWindow m_errorDialog;

	public IntegerEdit m_quantityEdit;

	public UILabel m_priceLabel;

	public Button m_purchaseButton;

	public AudioClip m_purchaseSound;

	public AudioClip m_modifySound;

	public AudioClip m_selectSound;

	public DropdownBox m_depotDropdown;

	public DropdownBox m_sortDropdown;

	public UILabel m_titleLabel;

	public DropdownBox m_titleDropdown;

	[NonSerialized]
	private DepotData[] m_targetDepots;

	/// <summary>
	/// The min/max pairs are rebuilt by RefreshVehicles and read by VehicleShopItem.Colorize as the
	/// range for each stat.
	/// </summary>
	[NonSerialized]
	public long m_minCapacity;

	[NonSerialized]
	public long m_maxCapacity;

	[NonSerialized]
	public long m_minPrice;

	[NonSerialized]
	public long m_maxPrice;

	[NonSerialized]
	public long m_minConsumption;

	[NonSerialized]
	public long m_maxConsumption;

	[NonSerialized]
	public long m_minMaintenance;

	[NonSerialized]
	public long m_maxMaintenance;

	/// <summary>
	/// While set, SelectVehicle and OnQuantityChange play no feedback sound; Refresh clears it at
	/// its end.
	/// </summary>
	private bool m_refreshing = true;

	private bool m_enableCustomMetro;

	/// <summary>
	/// Static, so the chosen class filter carries over to later instances of the dialog.
	/// </summary>
	private static int m_lastClassIndex;

	/// <summary>
	/// The type comes from the depot's prefab when a depot is given, and from the argument only
	/// when depot is null. Only when the custom metro item is owned is the class dropdown shown
	/// instead of the plain title label.
	/// </summary>
	public VehicleShopDialog CreateInstance(DepotData depot, VehicleTypeObject type)
	{
		VehicleShopDialog vehicleShopDialog = (VehicleShopDialog)CreateInstance();
		vehicleShopDialog.m_depot = depot;
		if (depot != null)
		{
			vehicleShopDialog.m_type = ((DepotObject)depot.m_prefabObject).m_type;
		}
		else
		{
			vehicleShopDialog.m_type = type;
		}
		if (vehicleShopDialog.m_type.m_id == "metro")
		{
			vehicleShopDialog.m_enableCustomMetro = Singleton<PigsManager>.instance.OwnItem("cim2.custom_metro", 225426);
		}
		else
		{
			vehicleShopDialog.m_enableCustomMetro = false;
		}
		if (vehicleShopDialog.m_enableCustomMetro)
		{
			vehicleShopDialog.m_titleLabel.gameObject.SetActiveRecursively(false);
		}
		else
		{
			vehicleShopDialog.m_titleDropdown.gameObject.SetActiveRecursively(false);
		}
		vehicleShopDialog.Refresh();
		return vehicleShopDialog;
	}

	public void Refresh()
	{
		m_refreshing = true;
		// The game state and player are looked up by tag once and then reused by later Refresh
		// calls and purchases.
		if (m_gameState == null)
		{
			m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
			m_player = GameObject.FindGameObjectWithTag("Player").GetComponent<PlayerBase>();
		}
		RefreshVehicles(new CapacitySort());
		// A pending local lock keeps Purchase disabled until Update sees the lock cleared.
		if (m_gameState.m_actionManager.GetLocalLock())
		{
			m_purchaseButton.Enabled = false;
		}
		DepotData[] depots = null;
		m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
		// Two passes are used: the first counts the depots of this type so the arrays can be
		// sized, and the second fills them.
		int count = 0;
		foreach (DepotData depotData in depots)
		{
			if (((DepotObject)depotData.m_prefabObject).m_type == m_type)
			{
				count++;
			}
		}
		string[] options = new string[count];
		m_targetDepots = new DepotData[count];
		count = 0;
		int selectedIndex = 0;
		foreach (DepotData depotData in depots)
		{
			if (((DepotObject)depotData.m_prefabObject).m_type == m_type)
			{
				// If the second pass counts a different number than the first, the dropdown is
				// emptied and m_targetDepots set to null. OnDepotChange then ignores any
				// selection.
				if (count < options.Length)
				{
					options[count] = depotData.GetName();
					m_targetDepots[count] = depotData;
					if (m_depot == depotData)
					{
						selectedIndex = count;
					}
				}
				count++;
			}
		}
		if (count != options.Length)
		{
			options = new string[0];
			m_targetDepots = null;
		}
		m_depotDropdown.m_options = options;
		// The dialog's depot becomes the matching entry, or the first depot of this type if it is
		// not in the list.
		m_depotDropdown.SetValue(selectedIndex);
		if (m_targetDepots != null && selectedIndex >= 0 && selectedIndex < m_targetDepots.Length)
		{
			m_depot = m_targetDepots[selectedIndex];
		}
		// The six sort options line up with the comparer order in OnSortChange.
		options = new string[6];
		for (int j = 0; j < 6; j++)
		{
			options[j] = Locale.Get("VEHICLESHOP_SORT_OPTION_" + j);
		}
		m_sortDropdown.m_options = options;
		m_sortDropdown.SetValue(0);
		if (m_enableCustomMetro)
		{
			options = new string[4];
			for (int k = 0; k < 4; k++)
			{
				options[k] = Locale.Get("VEHICLESHOP_CLASS" + k);
			}
			m_titleDropdown.m_options = options;
			m_titleDropdown.SetValue(m_lastClassIndex);
		}
		m_refreshing = false;
	}

	private void RefreshVehicles(IComparer sort)
	{
		// Minimums start at a large value and maximums at zero, so the first listed vehicle sets
		// both. If no vehicle matches, they stay at these starting values.
		m_minCapacity = 1000000000000L;
		m_maxCapacity = 0L;
		m_minPrice = 1000000000000L;
		m_maxPrice = 0L;
		m_minConsumption = 1000000000000L;
		m_maxConsumption = 0L;
		m_minMaintenance = 1000000000000L;
		m_maxMaintenance = 0L;
		bool selectedFound = false;
		ArrayList vehicles = new ArrayList();
		foreach (VehicleDataStore vehicleDataStore in DataStoreManager.vehicleDataStores)
		{
			VehicleDataStore.VehicleInfo[] vehicleInfo = vehicleDataStore.m_vehicleInfo;
			foreach (VehicleDataStore.VehicleInfo vehicleInfo2 in vehicleInfo)
			{
				if (vehicleInfo2.m_vehiclePrefab.m_type == m_type)
				{
					if (!Singleton<PigsManager>.instance.OwnItem(vehicleInfo2.m_vehiclePrefab.m_storeItem, vehicleInfo2.m_vehiclePrefab.m_dlcApp))
					{
						continue;
					}
					// Class filter: index 0 keeps size classes below 4, and indices 1, 2 and 3
					// keep only Control, Power or Trailer vehicles.
					if (m_enableCustomMetro)
					{
						if (m_lastClassIndex == 0 && (int)vehicleInfo2.m_vehiclePrefab.m_sizeClass >= 4)
						{
							continue;
						}
						if (m_lastClassIndex == 1 && vehicleInfo2.m_vehiclePrefab.m_sizeClass != VehicleObject.SizeClass.Control)
						{
							continue;
						}
						if (m_lastClassIndex == 2 && vehicleInfo2.m_vehiclePrefab.m_sizeClass != VehicleObject.SizeClass.Power)
						{
							continue;
						}
						if (m_lastClassIndex == 3 && vehicleInfo2.m_vehiclePrefab.m_sizeClass != VehicleObject.SizeClass.Trailer)
						{
							continue;
						}
					}
					vehicles.Add(vehicleInfo2.m_vehiclePrefab);
					long capacity = vehicleInfo2.m_vehiclePrefab.GetCapacity();
					long price = vehicleInfo2.m_vehiclePrefab.GetPrice();
					long consumption = vehicleInfo2.m_vehiclePrefab.GetFuelConsumption() + vehicleInfo2.m_vehiclePrefab.GetElectricityConsumption();
					long maintenanceRequirement = vehicleInfo2.m_vehiclePrefab.GetMaintenanceRequirement();
					if (capacity < m_minCapacity)
					{
						m_minCapacity = capacity;
					}
					if (capacity > m_maxCapacity)
					{
						m_maxCapacity = capacity;
					}
					if (price < m_minPrice)
					{
						m_minPrice = price;
					}
					if (price > m_maxPrice)
					{
						m_maxPrice = price;
					}
					if (consumption < m_minConsumption)
					{
						m_minConsumption = consumption;
					}
					if (consumption > m_maxConsumption)
					{
						m_maxConsumption = consumption;
					}
					if (maintenanceRequirement < m_minMaintenance)
					{
						m_minMaintenance = maintenanceRequirement;
					}
					if (maintenanceRequirement > m_maxMaintenance)
					{
						m_maxMaintenance = maintenanceRequirement;
					}
					if (vehicleInfo2.m_vehiclePrefab == m_selectedVehicle)
					{
						selectedFound = true;
					}
				}
			}
		}
		vehicles.Sort(sort);
		// A selection that is no longer listed is dropped, and the first item in sorted order
		// becomes the selected one.
		if (!selectedFound)
		{
			m_selectedVehicle = null;
		}
		// The grid is resized before its controls are read, so m_controls holds at least one entry
		// per vehicle.
		m_vehicleGrid.m_number = vehicles.Count;
		m_vehicleGrid.Refresh();
		for (int k = 0; k < vehicles.Count; k++)
		{
			VehicleShopItem item = m_vehicleGrid.m_controls[k].GetComponent<VehicleShopItem>();
			item.m_dialog = this;
			item.m_vehicle = (VehicleObject)vehicles[k];
			if (m_selectedVehicle == null)
			{
				m_selectedVehicle = item.m_vehicle;
			}
			item.Refresh();
		}
	}

	/// <summary>
	/// A selected index outside 0–5 leaves the list as it is.
	/// </summary>
	private void OnSortChange()
	{
		if (m_sortDropdown.m_selected == 0)
		{
			RefreshVehicles(new CapacitySort());
		}
		else if (m_sortDropdown.m_selected == 1)
		{
			RefreshVehicles(new PriceSort());
		}
		else if (m_sortDropdown.m_selected == 2)
		{
			RefreshVehicles(new QualitySort());
		}
		else if (m_sortDropdown.m_selected == 3)
		{
			RefreshVehicles(new AccelerationSort());
		}
		else if (m_sortDropdown.m_selected == 4)
		{
			RefreshVehicles(new EnergySort());
		}
		else if (m_sortDropdown.m_selected == 5)
		{
			RefreshVehicles(new MaintenanceSort());
		}
	}

	/// <summary>
	/// The class index is stored in the static first because RefreshVehicles reads the filter from
	/// it.
	/// </summary>
	private void OnTitleChange()
	{
		m_lastClassIndex = m_titleDropdown.m_selected;
		OnSortChange();
	}

	private void Update()
	{
		// The dialog closes itself once its depot is gone or no longer has an object ID.
		if (m_depot == null || m_depot.m_objectID == 0)
		{
			OnClose();
			return;
		}
		if (m_gameState.m_actionManager.GetLocalLock())
		{
			return;
		}
		m_purchaseButton.Enabled = true;
	}

	public void SelectVehicle(VehicleObject vehicle)
	{
		m_selectedVehicle = vehicle;
		if (!m_refreshing)
		{
			m_gameState.m_localPlayer.PlayFeedbackSound(m_selectSound);
		}
		QuantityChange();
	}

	private void OnQuantityChange()
	{
		QuantityChange();
		if (!m_refreshing)
		{
			m_gameState.m_localPlayer.PlayFeedbackSound(m_modifySound);
		}
	}

	private void QuantityChange()
	{
		// The label shows price times quantity without m_spendMultiplier, which only OnPurchase
		// applies.
		long totalPrice = m_selectedVehicle.GetPrice() * m_quantityEdit.m_value;
		m_priceLabel.text = string.Format(Locale.Get("GUI_VEHICLESHOP_TOTAL_PATTERN"), Locale.FormatMoneyShort(totalPrice));
	}

	private void OnDepotChange()
	{
		if (m_targetDepots != null && m_depotDropdown.m_selected >= 0 && m_depotDropdown.m_selected < m_targetDepots.Length)
		{
			m_depot = m_targetDepots[m_depotDropdown.m_selected];
		}
	}

	private void OnPurchase()
	{
		if (m_gameState.m_actionManager.GetLocalLock())
		{
			return;
		}
		// m_spendMultiplier is a percentage. Example: price 5000, quantity 3 and multiplier 120
		// give 5000 × 3 × 120 / 100 = 18000.
		long num = m_selectedVehicle.GetPrice() * m_quantityEdit.m_value * m_gameState.m_spendMultiplier / 100;
		long money = m_player.m_playerData.m_companyData.m_money;
		if (num > money)
		{
			m_errorDialog.CreateInstance(base.gameObject, "text=notenoughmoney");
			return;
		}
		int quantity = m_quantityEdit.m_value;
		// The number of slots is the new quantity plus every vehicle already in depots of this
		// type. That is enough room for the new vehicles to find free numbers.
		int slotCount = quantity;
		DepotData[] depots = null;
		m_gameState.m_transportManager.ListDepots(ref depots, m_player.m_playerData.m_companyData);
		foreach (DepotData depotData in depots)
		{
			if (((DepotObject)depotData.m_prefabObject).m_type == m_type)
			{
				DepotData.Vehicle[] vehicles = depotData.m_vehicles;
				if (vehicles != null)
				{
					slotCount += vehicles.Length;
				}
			}
		}
		bool[] slotTaken = new bool[slotCount];
		foreach (DepotData depotData in depots)
		{
			if (((DepotObject)depotData.m_prefabObject).m_type == m_type)
			{
				DepotData.Vehicle[] vehicles = depotData.m_vehicles;
				if (vehicles != null)
				{
					foreach (DepotData.Vehicle vehicle in vehicles)
					{
						// Vehicle numbers are 1-based, so number n marks index n - 1.
						int slot = vehicle.m_number - 1;
						if (slot >= 0 && slot < slotCount)
						{
							slotTaken[slot] = true;
						}
					}
				}
			}
		}
		// The stat counters are changed under StatManager's lock, and the finally block releases
		// it even if Get or Modify throws.
		StatManager.Lock();
		try
		{
			StatManager.Array vehiclesBought = StatManager.Get<StatManager.Array>("total-vehicles-bought");
			vehiclesBought.Get<StatManager.Long>(string.Empty).Modify(false, quantity);
			vehiclesBought.Get<StatManager.Long>(m_selectedVehicle.m_id).Modify(false, quantity);
		}
		finally
		{
			StatManager.Unlock();
		}
		GameObject playerTools = GameObject.FindGameObjectWithTag("PlayerTools");
		InfoTool infoTool = playerTools.GetComponent<InfoTool>();
		SelectionPanel selectionPanel;
		// If an info panel is open for this depot, its temporary depot copy gets the same vehicles
		// so it can show them at once.
		if (!infoTool.m_selectionPanels.TryGetValue(m_depot, out selectionPanel))
		{
			selectionPanel = null;
		}
		int nextID = m_depot.m_nextID;
		int number = 0;
		// Each vehicle takes the lowest free number. Example: existing numbers 1, 2 and 4 with
		// quantity 2 give 5 slots. The first vehicle stops at index 2 and gets number 3. The
		// second skips index 3, stops at index 4 and gets number 5.
		for (int i = 0; i < quantity; i++)
		{
			while (number < slotCount && slotTaken[number])
			{
				number++;
			}
			number++;
			m_gameState.m_actionManager.AddAction(new SetVehicleAction(m_depot, null, -1, nextID, number, m_selectedVehicle, m_player));
			if (selectionPanel != null)
			{
				selectionPanel.m_tempDepot.InsertVehicle(-1, m_selectedVehicle, null, nextID, number);
			}
			// IDs are consecutive from the depot's m_nextID, one per vehicle.
			nextID++;
		}
		m_player.PlayFeedbackSound(m_purchaseSound);
		if (selectionPanel != null)
		{
			selectionPanel.SendMessage("OnVehiclesModified", SendMessageOptions.DontRequireReceiver);
		}
		m_purchaseButton.Enabled = false;
		// Setting the lock keeps Purchase disabled in any dialog opened until the queued actions
		// clear it.
		m_gameState.m_actionManager.SetLocalLock();
		UnityEngine.Object.Destroy(base.gameObject);
	}

	/// <summary>
	/// OnClose and OnCancel clear the depot references before destroying the dialog.
	/// </summary>
	private void OnClose()
	{
		m_targetDepots = null;
		m_depot = null;
		UnityEngine.Object.Destroy(base.gameObject);
	}

	private void OnCancel()
	{
		m_targetDepots = null;
		m_depot = null;
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
