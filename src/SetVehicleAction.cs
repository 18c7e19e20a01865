/*
 * Covers three vehicle operations on a depot. With a vehicle type it buys a new vehicle of that
 * type. Without one, it either moves the vehicle identified by m_id to the second depot or, when
 * no second depot is given, sells that vehicle. Depots are sent as object IDs and the vehicle type
 * as its string ID, which is resolved through the data store when received. Buying and selling
 * change company money by the price scaled by the spend multiplier, and change the company's
 * vehicle value by the unscaled price.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object for setting a vehicle. Can also be used to move a vehicle 
 * of copy the setting of another vehicle.
 */
[Serializable]
public class SetVehicleAction : ActionManager.PlayerAction {
    [NonSerialized]
    public DepotData m_depot;
    [NonSerialized]
    public DepotData m_newDepot;
    public int m_index;
    public int m_id;
    public int m_number;
    [NonSerialized]
    public VehicleObject m_vehicle;

    public SetVehicleAction()
        : base() {
    }

    public SetVehicleAction(DepotData depot, DepotData newDepot, int index, int id, int number, VehicleObject vehicle, PlayerBase player)
        : base(player) {
        m_depot = depot;
        m_newDepot = newDepot;
        m_index = index;
        m_id = id;
        m_number = number;
        m_vehicle = vehicle;
    }

    // The special constructor is used to deserialize values.
    protected SetVehicleAction(SerializationInfo info, StreamingContext context)
        : base(info, context) {
        m_depot = m_player.m_gameState.m_objectManager.GetObject(info.GetUInt32("depotID")) as DepotData;
        m_index = info.GetInt32("index");
        m_id = info.GetInt32("id");
        m_number = info.GetInt32("number");
        m_vehicle = DataStoreManager.GetVehicleInfo(info.GetString("vehicleID"));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        base.GetObjectData(info, context);
        info.AddValue("depotID", m_depot.m_objectID);
        info.AddValue("index", m_index);
        info.AddValue("id", m_id);
        info.AddValue("number", m_number);
        info.AddValue("vehicleID", (m_vehicle != null) ? m_vehicle.m_id : String.Empty);
    }

    public override void Serialize(DataSerializer s) {
        base.Serialize(s);
        // A missing depot is written as ID 0.
        s.WriteUInt24(m_depot != null ? m_depot.m_objectID : 0);
        s.WriteUInt24(m_newDepot != null ? m_newDepot.m_objectID : 0);
        s.WriteInt24(m_index);
        // save m_id and m_number as 24 bit integer
        s.WriteInt24(m_id);
        s.WriteInt24(m_number);
        // An empty string is sent when there is no vehicle type.
        s.WriteSharedString(m_vehicle != null ? m_vehicle.m_id : String.Empty);
    }

    public override void Deserialize(DataSerializer s) {
        base.Deserialize(s);
        m_depot = m_player.m_gameState.m_objectManager.GetObject(s.ReadUInt24()) as DepotData;
        m_newDepot = m_player.m_gameState.m_objectManager.GetObject(s.ReadUInt24()) as DepotData;
        m_index = s.ReadInt24();
        m_id = s.ReadInt24();
        m_number = s.ReadInt24();
        m_vehicle = DataStoreManager.GetVehicleInfo(s.ReadSharedString());
    }

    public override void AfterDeserialize(DataSerializer s) {
        base.AfterDeserialize(s);
    }

    public override bool CheckAction(GameState gameState) {
        // A depot whose object ID is 0 is treated as absent. Only the source depot is required,
        // because a missing target depot selects the sell path.
        if (m_depot != null && m_depot.m_objectID == 0) {
            m_depot = null;
        }
        if (m_newDepot != null && m_newDepot.m_objectID == 0) {
            m_newDepot = null;
        }
        return m_depot != null;
    }

    public override void ApplyAction(GameState gameState) {
        AllaNia.Log(LogLevel.Core, "Applying SetVehicleAction for player: " + m_player.m_playerData.m_name);
        if (m_vehicle == null) {
            // On this path m_id is an existing vehicle's ID, not a slot index, and it is mapped to
            // a slot here.
            int index = m_depot.GetVehicleIndex(m_id);
            if (index != -1) {
                if (m_newDepot != null) {
                    DepotData.Vehicle vehicle = m_depot.RemoveVehicle(index);
                    // The moved vehicle gets a new entry time and the target depot's next ID, then
                    // is inserted at m_index in the target depot.
                    vehicle.m_entryTime = gameState.m_simulationTime.Ticks;
                    vehicle.m_id = m_newDepot.m_nextID;
                    // The existing vehicle record is passed with a null type, and its own number
                    // is passed along with it.
                    m_newDepot.InsertVehicle(m_index, null, vehicle, vehicle.m_id, vehicle.m_number);
                } else {
                    // The price is computed before RemoveVehicle because it reads the vehicle
                    // still at that index.
                    long sellingPrice = m_depot.CalculateSellingPrice(index);
                    m_depot.RemoveVehicle(index);
                    // Example: a selling price of 1000 at a multiplier of 80 adds 800 to money,
                    // while the vehicle value drops by the full 1000.
                    m_player.m_playerData.m_companyData.m_money += sellingPrice * gameState.m_spendMultiplier / 100;
                    m_player.m_playerData.m_companyData.m_vehicleValue -= sellingPrice;
                }
            }
        } else {
            long price = m_vehicle.GetPrice();
            // The new vehicle takes the depot's next ID, and m_id is overwritten so the action
            // then holds the assigned ID.
            m_id = m_depot.m_nextID;
            m_depot.InsertVehicle(m_index, m_vehicle, null, m_id, m_number);
            m_player.m_playerData.m_companyData.m_money -= price * gameState.m_spendMultiplier / 100;
            m_player.m_playerData.m_companyData.m_vehicleValue += price;
        }
        // The flag is raised on every path, including when no vehicle with m_id was found.
        gameState.m_transportManager.m_vehiclesUpdated = true;
    }
}
