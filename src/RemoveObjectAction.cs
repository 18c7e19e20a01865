/*
 * Removes an object together with its whole child tree, settles money for its value and refreshes
 * the terrain it affected. The static helpers walk children through the m_children and m_nextChild
 * links. ApplyAction calls RemoveObject before UpdateTerrain, then detaches the object from its
 * parent and marks it as updated.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;

/**
 * Action object to remove an object. 
 */
[Serializable]
public class RemoveObjectAction : ActionManager.PlayerAction {
    [NonSerialized]
    public ObjectData m_object;

    public RemoveObjectAction()
        : base() {
    }

    public RemoveObjectAction(ObjectData o, PlayerBase player)
        : base(player) {
        m_object = o;
    }

    // The special constructor is used to deserialize values.
    protected RemoveObjectAction(SerializationInfo info, StreamingContext context) : base(info, context) {
        m_object = m_player.m_gameState.m_objectManager.GetObject(info.GetUInt32("objectID"));
    }

    public override void GetObjectData(SerializationInfo info, StreamingContext context) {
        base.GetObjectData(info, context);
        info.AddValue("objectID", m_object.m_objectID);
    }

    public override void Serialize(DataSerializer s) {
        base.Serialize(s);
        s.WriteUInt24(m_object.m_objectID);
    }

    public override void Deserialize(DataSerializer s) {
        base.Deserialize(s);
        m_object = m_player.m_gameState.m_objectManager.GetObject(s.ReadUInt24());
    }

    public override void AfterDeserialize(DataSerializer s) {
        base.AfterDeserialize(s);
    }

    public override bool CheckAction(GameState gameState) {
        // An object ID of 0 is treated as already removed, as it is in RemoveObject.
        return m_object != null && m_object.m_objectID != 0;
    }

    public override void ApplyAction(GameState gameState) {
        AllaNia.Log(LogLevel.Core, "Applying RemoveObjectAction for player: " + m_player.m_playerData.m_name);

        long price = RemoveObject(m_object, m_player.m_playerData.m_companyData, gameState);
        UpdateTerrain(m_object, m_player.m_playerData.m_companyData, gameState);
        if (m_object.m_parent != null) {
            m_object.m_parent.RemoveChild(m_object);
        }
        gameState.AddUpdatedObject(m_object, true);

        // The amount from RemoveObject is scaled by the spend multiplier taken as a percentage and
        // then subtracted from the company's money. For example, 500 at a multiplier of 150 gives
        // 750.
        m_player.m_playerData.m_companyData.m_money -= price * gameState.m_spendMultiplier / 100;
    }

    public static void UpdateTerrain(ObjectData o, OwnerBase owner, GameState gameState) {
        // Each parent is refreshed before its children, depth first.
        o.UpdateTerrain(true);
        for (ObjectData child = o.m_children; child != null; child = child.m_nextChild) {
            UpdateTerrain(child, owner, gameState);
        }
    }

    /**
     * Calculate the selling price of an object and remove it recursively
     */
    public static long RemoveObject(ObjectData o, OwnerBase owner, GameState gameState) {
        // Returning 0 for ID 0 means an object with that ID is neither valued nor removed again.
        if (o.m_objectID == 0) {
            return 0;
        }
        long sellingPrice = o.GetValue();
        long value = sellingPrice;
        // If the object is from the player who builds it, only refund 10% 
        if (o.m_owner == owner) {
            value /= 10;
        }

        // The children's returned values are discarded, so only this object's value is returned.
        // Each child still lowers its own owner's infrastructure value.
        for (ObjectData child = o.m_children; child != null; child = child.m_nextChild) {
            RemoveObject(child, owner, gameState);
        }

        // The infrastructure value drops by the full selling price, not by the reduced value.
        if (o.m_owner is CompanyData) {
            ((CompanyData)(o.m_owner)).m_infraValue -= sellingPrice;
        }
        gameState.m_objectManager.RemoveObject(o);

        return value;
    }
}
