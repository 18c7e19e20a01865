/*
 * Forms the base node of the object tree, with visibility and state flags, a simulation ID and
 * parent, first-child and next-sibling links. Its virtual hooks do nothing or report no overlap.
 * It is saved either through ISerializable or through Serialize/Deserialize with a DataSerializer.
 * In clone or partial mode, both paths write links to objects already in the simulation as IDs and
 * resolve them through the object manager on reading. Child lists are changed and walked under a
 * lock on the owning object.
 */
using UnityEngine;
using System;
using System.Runtime.Serialization;
using System.Threading;

[Serializable]
public class ObjectData : ISerializable, IDataContainer
{
	[NonSerialized]
	public GameState m_gameState;
	[NonSerialized]
	public OwnerBase m_owner;
	/// <summary>
	/// Children form a singly linked list: m_children points at the first child and each child
	/// points at the next one through m_nextChild.
	/// </summary>
	[NonSerialized]
	public ObjectData m_parent;
	[NonSerialized]
	public ObjectData m_children; // linked list start
	[NonSerialized]
	public ObjectData m_nextChild; // linked list next
	public bool m_visible;
	public bool m_disabled;
	public bool m_optional; // is this object only a suggestion?
	/// <summary>
	/// -1 marks an object as not generated, which is how ClearChildren tells generated children
	/// from the rest.
	/// </summary>
	public int m_generated = -1;
	public int m_overlapCount;
	/// <summary>
	/// OnAddToSimulation and OnRemoveFromSimulation set this. Reading a link whose ID can't be
	/// found sets it to uint.MaxValue.
	/// </summary>
	public uint m_objectID; // 0 = not in simulation
	public long m_buildTime; // 0 = unknown
	public uint m_tickFrame; // 0 = unknown
	[NonSerialized]
	public FixedBounds3D m_bounds;
	
	[NonSerialized]
	public ObjectData m_tempNext; // used for various purposes
	[NonSerialized]
	public MapObject m_mapObject;
	[NonSerialized]
	public ObjectData m_nextUpdated; // linked list next
	[NonSerialized]
	public bool m_inUpdateQueue;
	[NonSerialized]
	public bool m_requireGenerate;
	[NonSerialized]
	public string m_animation;
	
	public ObjectData()
	{
	}
	
	protected ObjectData(SerializationInfo info, StreamingContext context)
	{
		m_gameState = ((PlayerBase)context.Context).m_gameState;
		
		m_visible = info.GetBoolean("visible");
		m_disabled = info.GetBoolean("disabled");
		m_optional = info.GetBoolean("optional");
		m_generated = info.GetInt32("generated");
		m_overlapCount = info.GetInt32("overlapCount");
		m_objectID = info.GetUInt32("objectID");
		// In a clone the owner is the reading player's company, and each link arrives either as an
		// object or as an ID. GetValue throws SerializationException when the object key is
		// absent, and that selects the ID form.
		if(context.State == StreamingContextStates.Clone)
		{
			m_owner = ((PlayerBase)context.Context).m_playerData.m_companyData;
			try
			{
				m_parent = (ObjectData)info.GetValue("parent", typeof(ObjectData));
			}
			catch(SerializationException)
			{
				uint id = info.GetUInt32("parentID");
				m_parent = m_gameState.m_objectManager.GetObject(id);

				// An ID of 0 means no link. A nonzero ID that resolves to nothing marks this
				// object with uint.MaxValue and logs, instead of failing the read.
				if(id != 0 && m_parent == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: parentID not found!");
				}
			}
			try
			{
				m_children = (ObjectData)info.GetValue("children", typeof(ObjectData));
			}
			catch(SerializationException)
			{
				uint id = info.GetUInt32("childrenID");
				m_children = m_gameState.m_objectManager.GetObject(id);

				if(id != 0 && m_children == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: childrenID not found!");
				}
			}
			try
			{
				m_nextChild = (ObjectData)info.GetValue("nextChild", typeof(ObjectData));
			}
			catch(SerializationException)
			{
				uint id = info.GetUInt32("nextChildID");
				m_nextChild = m_gameState.m_objectManager.GetObject(id);
				
				if(id != 0 && m_nextChild == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: nextChildID not found!");
				}
			}
		}
		else
		{
			m_owner = (OwnerBase)info.GetValue("owner", typeof(OwnerBase));
			m_parent = (ObjectData)info.GetValue("parent", typeof(ObjectData));
			m_children = (ObjectData)info.GetValue("children", typeof(ObjectData));
			m_nextChild = (ObjectData)info.GetValue("nextChild", typeof(ObjectData));
		}
		
		// Data older than these format versions lacks the two fields, so they stay 0.
		if(m_gameState.m_dataFormatVersion >= 2012011900)
			m_buildTime = info.GetInt64("buildTime");
		if(m_gameState.m_dataFormatVersion >= 2012081300)
			m_tickFrame = info.GetUInt32("tickFrame");
	}
	
	// A game format serialization version of this function must be added if the variables are edited.
	public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		// A clone leaves out the owner because the reader substitutes its own company. Links to
		// objects with a nonzero ID go under the ID key. Null links and unregistered objects go
		// whole under the object key, which is what the constructor's try/catch expects.
		if(context.State != StreamingContextStates.Clone)
			info.AddValue("owner", m_owner);
		
		if(context.State == StreamingContextStates.Clone && m_parent != null && m_parent.m_objectID != 0)
			info.AddValue("parentID", m_parent.m_objectID);
		else
			info.AddValue("parent", m_parent);
		if(context.State == StreamingContextStates.Clone && m_children != null && m_children.m_objectID != 0)
			info.AddValue("childrenID", m_children.m_objectID);
		else
			info.AddValue("children", m_children);
		if(context.State == StreamingContextStates.Clone && m_nextChild != null && m_nextChild.m_objectID != 0)
			info.AddValue("nextChildID", m_nextChild.m_objectID);
		else
			info.AddValue("nextChild", m_nextChild);
		
		info.AddValue("visible", m_visible);
		info.AddValue("disabled", m_disabled);
		info.AddValue("optional", m_optional);
		info.AddValue("generated", m_generated);
		info.AddValue("overlapCount", m_overlapCount);
		info.AddValue("objectID", m_objectID);
		info.AddValue("buildTime", m_buildTime);
		info.AddValue("tickFrame", m_tickFrame);
	}
	
	/// <summary>
	/// The order and widths here must match Deserialize exactly; for example, m_overlapCount is
	/// written and read as 16 bits.
	/// </summary>
	public virtual void Serialize(DataSerializer s)
	{
		s.WriteBool(m_visible);
		s.WriteBool(m_disabled);
		s.WriteBool(m_optional);
		s.WriteInt32(m_generated);
		s.WriteInt16(m_overlapCount);
		s.WriteUInt24(m_objectID);
		s.WriteLong64(m_buildTime);
		s.WriteUInt32(m_tickFrame);
		
		// In partial mode each link writes its ID, then the object itself only when that ID is 0.
		// Registered objects are thus sent as references and new ones in full, and no owner is
		// written.
		if(s.partial)
		{
			s.WriteUInt24(m_parent != null ? m_parent.m_objectID : 0);
			s.WriteObject((m_parent != null && m_parent.m_objectID == 0) ? m_parent : null);
			s.WriteUInt24(m_children != null ? m_children.m_objectID : 0);
			s.WriteObject((m_children != null && m_children.m_objectID == 0) ? m_children : null);
			s.WriteUInt24(m_nextChild != null ? m_nextChild.m_objectID : 0);
			s.WriteObject((m_nextChild != null && m_nextChild.m_objectID == 0) ? m_nextChild : null);
		}
		else
		{
			s.WriteObject(m_owner);
			s.WriteObject(m_parent);
			s.WriteObject(m_children);
			s.WriteObject(m_nextChild);
		}
	}
	
	public virtual void Deserialize(DataSerializer s)
	{
		// s.gameState is needed before the partial links are resolved through its object manager.
		m_gameState = s.gameState;
		
		m_visible = s.ReadBool();
		m_disabled = s.ReadBool();
		m_optional = s.ReadBool();
		m_generated = s.ReadInt32();
		m_overlapCount = s.ReadInt16();
		m_objectID = s.ReadUInt24();
		m_buildTime = s.ReadLong64();
		m_tickFrame = s.ReadUInt32();
		
		if(s.partial)
		{
			m_owner = s.player.m_playerData.m_companyData;
			
			uint id = s.ReadUInt24();
			// The object slot is always read to keep the stream position, then replaced by the
			// lookup when the ID is nonzero.
			m_parent = (ObjectData)s.ReadObject();
			if(id != 0)
			{
				m_parent = m_gameState.m_objectManager.GetObject(id);

				if(m_parent == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: parentID not found!");
				}
			}
			id = s.ReadUInt24();
			m_children = (ObjectData)s.ReadObject();
			if(id != 0)
			{
				m_children = m_gameState.m_objectManager.GetObject(id);

				if(m_children == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: childrenID not found!");
				}
			}
			id = s.ReadUInt24();
			m_nextChild = (ObjectData)s.ReadObject();
			if(id != 0)
			{
				m_nextChild = m_gameState.m_objectManager.GetObject(id);
				
				if(m_nextChild == null)
				{
					m_objectID = uint.MaxValue;
					AllaNia.Log(LogLevel.Network, "Conflicting action: nextChildID not found!");
				}
			}
		}
		else
		{
			m_owner = (OwnerBase)s.ReadObject();
			m_parent = (ObjectData)s.ReadObject();
			m_children = (ObjectData)s.ReadObject();
			m_nextChild = (ObjectData)s.ReadObject();
		}
	}
	
	public virtual void AfterDeserialize(DataSerializer s)
	{
	}
	
	/// <summary>
	/// A nonzero ID marks the object as registered, which makes Serialize and GetObjectData send
	/// links to it as IDs.
	/// </summary>
	public virtual void OnAddToSimulation(uint id)
	{
		m_objectID = id;
	}
	
	public virtual void OnRemoveFromSimulation()
	{
		m_objectID = 0;
	}
	
	public virtual void SimulationTick(uint frame, ref ulong seed)
	{
	}
	
	public virtual AmbientManager.AreaType GetAreaType()
	{
		return AmbientManager.AreaType.Default;
	}
	
	public virtual void UpdateBounds()
	{
	}
	
	public virtual long GetValue()
	{
		return 0;
	}
	
	public virtual string GetName()
	{
		return Locale.Get("GUI_ITEM_Object");
	}

	/// <summary>
	/// The base versions report no overlap and reset area to new FixedBounds3D(true).
	/// </summary>
	public virtual bool OverlapQuad(FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d, int minY, int maxY, ref FixedBounds3D area, int ignoreMin, int ignoreMax, bool checkAll)
	{
		area = new FixedBounds3D(true);
		return false;
	}
	
	public virtual bool OverlapObject(ObjectData o, ref FixedBounds3D area)
	{
		return OverlapObject(o, ref area, false);
	}
	
	public virtual bool OverlapObject(ObjectData o, ref FixedBounds3D area, bool checkAll)
	{
		area = new FixedBounds3D(true);
		return false;
	}
	
	public virtual bool Raycast(Vector3 origin, Vector3 direction, ref float pos)
	{
		return false;
	}
	
	public virtual void UpdateMinimap(MinimapRenderer minimap, bool remove)
	{
	}
	
	public virtual bool CheckBounds(FixedBounds3D bounds)
	{
		return m_bounds.Overlap(bounds);
	}
	
	public virtual int GetLayer()
	{
		return 0; // underground layer
	}
	
	public void CreateMapObject(bool enableCollider)
	{
		CreateMapObject(enableCollider, false, true);
	}
	/// <summary>
	/// The base version builds nothing itself and only recurses into visible children, so a hidden
	/// child's whole subtree is skipped. The walk holds the same lock that AddChild, RemoveChild
	/// and ClearChildren take.
	/// </summary>
	protected virtual void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
	{
		if(updateChildren)
		{
			while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
			try
			{
				for(ObjectData child = m_children; child != null; child = child.m_nextChild)
				{
					if(child.m_visible)
						child.CreateMapObject(enableCollider, true, updateChildren);
				}
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}
	
	public virtual void GenerateChildren()
	{
		for(ObjectData child = m_children; child != null; child = child.m_nextChild)
			child.GenerateChildren();
	}
	
	public virtual void FinalizeMesh()
	{
		if(m_mapObject != null)
			m_mapObject.FinalizeMesh();
	}
	
	public virtual void UnFinalizeMesh()
	{
		if(m_mapObject != null)
			m_mapObject.UnFinalizeMesh();
	}
	
	public virtual void GenerateMesh()
	{
		if(m_mapObject != null)
			m_mapObject.GenerateMesh();
	}
	
	public virtual void UpdateTerrain(bool removing)
	{
	}
	
	public virtual void TerrainUpdated() // Only called one(!) level after UpdateTerrain
	{
	}
	
	public virtual void DataViewStateUpdated(DataManager.DataviewState state, CitizenData.SocialGroup group, RoadType.Type group2, VehicleTypeObject group3, int time, CompanyData company)
	{
	}
	
	/// <summary>
	/// The base object counts as its own updated version and leaves requireGenerate unchanged.
	/// </summary>
	public virtual ObjectData GetUpdatedObject(ref bool requireGenerate)
	{
		return this;
	}
	
	public void DestroyMapObject()
	{
		DestroyMapObject(false, true);
	}
	/// <summary>
	/// All children are destroyed before this object's own map object, whether they are visible or
	/// not.
	/// </summary>
	protected virtual void DestroyMapObject(bool recursiveCall, bool updateChildren)
	{
		if(updateChildren)
		{
			while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
			try
			{
				for(ObjectData child = m_children; child != null; child = child.m_nextChild)
					child.DestroyMapObject(true, updateChildren);
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		
		if(m_mapObject != null)
		{
			// The back-reference is cleared before Destroy, which Unity carries out later in the
			// frame, so the dying component no longer points at this data.
			m_mapObject.m_objectData = null;
			UnityEngine.Object.Destroy(m_mapObject.gameObject);
			m_mapObject = null;
		}
	}
	
	public virtual void SetOverlayColor(bool enabled, Color color, float parameter)
	{
	}
	
	public void ClearChildren()
	{
		ClearChildren(false, false);
	}
	/// <summary>
	/// Appends at the tail, so children keep insertion order; m_parent is not set here.
	/// </summary>
	public void AddChild(ObjectData child)
	{
		while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			if(m_children == null)
				m_children = child;
			else
			{
				ObjectData c;
				for(c = m_children; c.m_nextChild != null; c = c.m_nextChild);
				c.m_nextChild = child;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	/// <summary>
	/// Unlinks the first match and clears its sibling link, and does nothing if the child is
	/// absent. The child's map object and m_parent are left as they are.
	/// </summary>
	public void RemoveChild(ObjectData child)
	{
		while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			ObjectData prev = null;
			for(ObjectData current = m_children; current != null; current = current.m_nextChild)
			{
				if(current == child)
				{
					if(prev != null)
						prev.m_nextChild = current.m_nextChild;
					else
						m_children = current.m_nextChild;
					current.m_nextChild = null;
					break;
				}
				prev = current;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	/// <summary>
	/// onlyGenerated removes only children whose m_generated is not -1, and onlyNonGenerated only
	/// those with -1. Neither flag removes all children, and both together remove none. Removed
	/// children lose their map object and links.
	/// </summary>
	public void ClearChildren(bool onlyGenerated, bool onlyNonGenerated)
	{
		while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			ObjectData prev = null;
			for(ObjectData current = m_children, next; current != null; current = next)
			{
				// next is saved before unlinking, and prev moves only past kept children, so runs
				// of removed children are spliced out correctly.
				next = current.m_nextChild;
				if((current.m_generated != -1 || !onlyGenerated) && (current.m_generated == -1 || !onlyNonGenerated))
				{
					current.DestroyMapObject();
					
					current.m_nextChild = null;
					current.m_parent = null;
					if(prev != null)
						prev.m_nextChild = next;
					else
						m_children = next;
				}
				else
					prev = current;
			}
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
	
	public void SetVisible(bool visible)
	{
		m_visible = visible;
		SetVisibleRecursively(visible);
	}
	protected virtual void SetVisibleRecursively(bool visible)
	{
		// Effective visibility is the incoming value AND this object's own flag, so a map object
		// shows only if every node from the call down is visible. Children's own flags stay
		// unchanged.
		visible = visible && m_visible;
		
		while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			for(ObjectData child = m_children; child != null; child = child.m_nextChild)
				child.SetVisibleRecursively(visible);
		}
		finally
		{
			Monitor.Exit(this);
		}

		if(m_mapObject != null)
			m_mapObject.SetVisible(m_gameState, visible);
	}
	
	// positions array is dimensioned by count
	public virtual void EmitParticles(Vector3[] positions, ref int count, int density)
	{
		while(!Monitor.TryEnter(this, GameState.SYNCHRONIZE_TIMEOUT));
		// The base version emits nothing itself and passes the same array and running count on to
		// each child in turn.
		try
		{
			for(ObjectData child = m_children; child != null; child = child.m_nextChild)
				child.EmitParticles(positions, ref count, density);
		}
		finally
		{
			Monitor.Exit(this);
		}
	}
}
