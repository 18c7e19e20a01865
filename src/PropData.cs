/*
 * Holds the simulation data for a placed prop built from a PropObject prefab and turns it into a
 * pooled scene instance. Unattached props snap to terrain height plus their elevation in
 * UpdatePosition and TerrainUpdated. UpdateBounds then rebuilds a box from the prefab's generated
 * radius and height, and OverlapQuad, OverlapObject and Raycast test against that box.
 * CreateMapObject borrows an instance from the game state's pool, tints it with company colours
 * when its parent is a stop, and switches its lights to follow a parent or grandparent road;
 * DestroyMapObject returns the instance. The prefab is saved by ID and looked up again on load.
 */
using System;
using Ionic.Zlib;
using UnityEngine;

[Serializable]
public class PropData : PlacementData
{
    /// <summary>
    /// Prefab the prop is built from; null when its ID was not found on load, in which case
    /// m_objectID is reset to 0.
    /// </summary>
    public PropObject m_prefabObject;
    /// <summary>
    /// Half-width of the square footprint, copied from the prefab in UpdateBounds.
    /// </summary>
    public int m_radius;
    /// <summary>
    /// The attribute only excludes the field from default serialization; GetObjectData and
    /// Serialize still write it explicitly unless cloning or partial.
    /// </summary>
    [NonSerialized]
    public PropData m_nextInSlot;
    /// <summary>
    /// Last light state applied to the instance: 0 none applied yet, 1 off, 2 on; CreateMapObject
    /// uses it to skip redundant light toggles.
    /// </summary>
    public int m_lightsOn;
    /// <summary>
    /// Set to -1 on full loads; CreateMapObject treats -1 like hidden, and UpdateDivisionVisible
    /// creates an instance only when the value is 0 or above.
    /// </summary>
    public int m_divisionVisible;
    /// <summary>
    /// 1 makes lights follow the parent road's light state, 2 forces them on, and any other value
    /// forces them off.
    /// </summary>
    public int m_activeState = 1;

    // Methods
    public PropData()
    {
    }

    protected PropData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context)
    {
        string prefabID = info.GetString("prefabID");
        this.m_prefabObject = (PropObject) DataStoreManager.GetPlaceablePrefab(prefabID);
        // Data below this format version carries no activeState, so the default 1 is kept.
        if (m_gameState.m_dataFormatVersion >= 2012043000)
        {
            this.m_activeState = info.GetInt32("activeState");
        }
        // A clone gets no slot link and leaves m_divisionVisible untouched.
        if (context.State != System.Runtime.Serialization.StreamingContextStates.Clone)
        {
            if (m_gameState.m_dataFormatVersion >= 2012032300)
            {
                this.m_nextInSlot = (PropData) info.GetValue("nextInSlot", typeof(PropData));
            }
            this.m_divisionVisible = -1;
        }
        if (this.m_prefabObject == null)
        {
            this.m_objectID = 0;
            AllaNia.Warn(LogLevel.Core, "Prefab not found: " + prefabID);
        }
    }

    public override void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
    {
        base.GetObjectData(info, context);
        info.AddValue("prefabID", (this.m_prefabObject == null) ? string.Empty : this.m_prefabObject.m_id);
        info.AddValue("activeState", this.m_activeState);
        if (context.State != System.Runtime.Serialization.StreamingContextStates.Clone)
        {
            info.AddValue("nextInSlot", this.m_nextInSlot);
        }
    }

    /// <summary>
    /// Field order must match Deserialize: base fields, the prefab ID as a shared string,
    /// activeState as an 8-bit value, then the slot link unless the serializer is partial.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        if (this.m_prefabObject == null)
        {
            s.WriteSharedString(string.Empty);
        }
        else
        {
            s.WriteSharedString(this.m_prefabObject.m_id);
        }
        s.WriteInt8(this.m_activeState);
        if (!s.partial)
        {
            s.WriteObject(this.m_nextInSlot);
        }
    }

    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        string prefabID = s.ReadSharedString();
        this.m_prefabObject = (PropObject) DataStoreManager.GetPlaceablePrefab(prefabID);
        this.m_activeState = s.ReadInt8();
        // A partial read keeps the current slot link and division state.
        if (!s.partial)
        {
            this.m_nextInSlot = (PropData) s.ReadObject();
            this.m_divisionVisible = -1;
        }
        // An unknown ID leaves a null prefab; zeroing m_objectID turns off all behaviour gated on
        // a non-zero ID, such as the object-manager notifications.
        if (this.m_prefabObject == null)
        {
            this.m_objectID = 0;
            AllaNia.Warn(LogLevel.Core, "Prefab not found: " + prefabID);
        }
    }

    public override void AfterDeserialize(DataSerializer s)
    {
        base.AfterDeserialize(s);
    }

    public override void UpdatePosition()
    {
        // Attached props keep the Y their parent gives them; others sit at terrain height plus
        // m_elevation, or at 0 when there is no game state to sample.
        if (!this.m_lockedToParent)
        {
            if (this.m_gameState != null)
            {
                this.m_position.y = this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position) + this.m_elevation;
            }
            else
            {
                this.m_position.y = 0;
            }
        }
        base.UpdatePosition();
    }

    /// <summary>
    /// These three read from the prefab and need m_prefabObject to be set.
    /// </summary>
    public override int GetDailyMaintenanceRequirement()
    {
        return this.m_prefabObject.GetMaintenanceRequirement();
    }

    public override int GetDailyElectricityConsumption()
    {
        return this.m_prefabObject.GetElectricityConsumption();
    }

    public override string GetName()
    {
        if (this.m_prefabObject == null)
        {
            return Locale.Get("GUI_ITEM_Prop");
        }
        // Looks up a localized name for the full ID, then keeps dropping the last dash-separated
        // part until a name is found or no dash remains. Example: ID a-b-c tries
        // OBJECT_NAME_a-b-c, then OBJECT_NAME_a-b, then OBJECT_NAME_a, and finally falls back to
        // the generic prop name.
        string prefix = this.m_prefabObject.m_id;
        while (true)
        {
            string localizedName = Locale.TryGet("OBJECT_NAME_" + prefix);
            if (localizedName != null)
            {
                return localizedName;
            }
            int dashIndex = prefix.LastIndexOf('-');
            if (dashIndex == -1)
            {
                break;
            }
            prefix = prefix.Substring(0, dashIndex);
        }
        return Locale.Get("GUI_ITEM_Prop");
    }

    public override long GetValue()
    {
        return this.m_prefabObject.GetPrice();
    }

    public override void GenerateChildren()
    {
        // Builds children from the prefab with both uint arguments at their maximum, then runs the
        // base generation.
        this.GenerateChildren(this.m_prefabObject, uint.MaxValue, uint.MaxValue, null, 0, 0);
        base.GenerateChildren();
    }

    public override void UpdateBounds()
    {
        // The footprint is a square of side 2 × radius centred on the position, and Y runs from
        // the position up by the generated height. Example: radius 512 at x 1000 gives minX 488
        // and maxX 1512.
        GeneratedPropInfo generatedInfo = this.m_prefabObject.m_generatedInfo;
        this.m_radius = generatedInfo.m_radius;
        this.m_bounds.minX = this.m_position.x - this.m_radius;
        this.m_bounds.minY = this.m_position.y;
        this.m_bounds.minZ = this.m_position.z - this.m_radius;
        this.m_bounds.maxX = this.m_position.x + this.m_radius;
        this.m_bounds.maxY = this.m_position.y + generatedInfo.m_height;
        this.m_bounds.maxZ = this.m_position.z + this.m_radius;
    }

    public override int GetLayer()
    {
        return m_prefabObject.gameObject.layer;
    }

    public override void TerrainUpdated()
    {
        if (!this.m_lockedToParent)
        {
            // Same target Y as UpdatePosition; nothing happens unless it changes.
            int y = this.m_gameState.m_terrainManager.SampleFinalHeight(this.m_position) + this.m_elevation;
            if (this.m_position.y != y)
            {
                // Registered objects are announced to the object manager before and after the
                // move, so it sees both the old and new bounds.
                if (this.m_objectID != 0)
                {
                    this.m_gameState.m_objectManager.BeforeMoveObject(this);
                }
                this.m_position.y = y;
                this.UpdateBounds();
                if (this.m_objectID != 0)
                {
                    this.m_gameState.m_objectManager.AfterMoveObject(this);
                }
                // Queues the prop itself, even when it has no object ID.
                this.m_gameState.AddUpdatedObject(this, false);
            }
        }
    }

    public override void UpdateTerrain(bool removing)
    {
        // Flattens a square reaching half the radius on each side of the prop. Example: radius
        // 2048 gives extents 1024 and a 2048-wide square, while radius 1 gives 0 and modifies
        // nothing. Attached props leave the terrain alone.
        int extents = this.m_radius >> 1;
        if ((!this.m_lockedToParent && (extents > 0)))
        {
            TerrainManager terrainManager = this.m_gameState.m_terrainManager;
            FixedVector3D pos1 = new FixedVector3D(this.m_position.x - extents, this.m_position.y, this.m_position.z + extents);
            FixedVector3D pos2 = new FixedVector3D(this.m_position.x + extents, this.m_position.y, this.m_position.z + extents);
            FixedVector3D pos3 = new FixedVector3D(this.m_position.x + extents, this.m_position.y, this.m_position.z - extents);
            FixedVector3D pos4 = new FixedVector3D(this.m_position.x - extents, this.m_position.y, this.m_position.z - extents);
            terrainManager.ModifyTerrainWithQuad(pos1, pos2, pos3, pos4, 15, removing, false, false, false, 959);
        }
    }

    protected override void CreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
    {
        // With a game state, a prop that is hidden or whose m_divisionVisible is -1 gets no
        // instance of its own; any existing instance is returned to the pool and only the base
        // work runs.
        if (((this.m_gameState != null) && ((this.m_divisionVisible == -1) || !this.m_visible)))
        {
            this.DestroyMapObject();
            base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
        }
        else
        {
            if (this.m_mapObject == null)
            {
                bool isNew;
                // Without a game state there is no pool, so a fresh copy of the prefab is
                // instantiated and placed under the parent's scene object if it has one.
                if (this.m_gameState == null)
                {
                    isNew = true;
                    this.m_mapObject = ((GameObject) UnityEngine.Object.Instantiate(this.m_prefabObject.gameObject)).GetComponent<MapObject>();
                    if ((this.m_parent != null) && (this.m_parent.m_mapObject != null))
                    {
                        this.m_mapObject.transform.parent = this.m_parent.m_mapObject.transform;
                    }
                }
                else
                {
                    this.m_mapObject = this.m_gameState.m_instancePool.CreateInstance<PropObject>(this.m_prefabObject, out isNew);
                    // A pooled instance with a disabled renderer is made visible again.
                    if (!this.m_mapObject.renderer.enabled)
                    {
                        this.m_mapObject.SetVisible(this.m_gameState, true);
                    }
                    if (isNew)
                    {
                        // New instances are spread over the pool parent transforms in turn;
                        // masking with 0x3f keeps the index between 0 and 63 and wraps it back to
                        // 0.
                        this.m_mapObject.transform.parent = m_gameState.m_poolPropObjects[this.m_gameState.m_nextPropPoolIndex];
                        this.m_gameState.m_nextPropPoolIndex = (this.m_gameState.m_nextPropPoolIndex + 1) & 0x3f;
                    }
                    else if (this.m_mapObject.renderer.sharedMaterial != this.m_prefabObject.renderer.sharedMaterial)
                    {
                        // A reused instance with its own material copy has its emissive overlay
                        // colour cleared, so an earlier highlight does not carry over.
                        this.m_mapObject.renderer.sharedMaterial.SetColor("_EmissiveColor", new Color(0f, 0f, 0f, 0f));
                    }
                }
                this.m_mapObject.m_objectData = this;
                PropObject propObject = (PropObject) this.m_mapObject;
                if (isNew)
                {
                    // Only on first creation, each child mesh renderer gets its own material copy
                    // so colour changes stay per instance; m_mainMaterial ends up holding the copy
                    // from the last renderer visited.
                    MeshRenderer[] renderers = this.m_mapObject.gameObject.GetComponentsInChildren<MeshRenderer>();
                    foreach (MeshRenderer renderer in renderers)
                    {
                        propObject.m_mainMaterial = UnityEngine.Object.Instantiate(renderer.sharedMaterial) as Material;
                        renderer.sharedMaterial = propObject.m_mainMaterial;
                    }
                    propObject.m_lights = this.m_mapObject.GetComponentsInChildren<UnityEngine.Light>();
                }
                // Stop props take their mask colours from the parent's owning company. Failing
                // that, they use the original stop's company, then the local player's company,
                // then white.
                if ((propObject.m_mainMaterial != null) && (this.m_parent is StopData))
                {
                    StopData originalStop = ((StopData)this.m_parent).m_originalStop;
                    Color color1;
                    Color color2;
                    if (this.m_parent.m_owner is CompanyData)
                    {
                        CompanyData parentCompany = (CompanyData)this.m_parent.m_owner;
                        color1 = FixedMath.ConvertColor(parentCompany.m_color1);
                        color2 = FixedMath.ConvertColor(parentCompany.m_color2);
                    }
                    else if ((originalStop != null) && (originalStop.m_owner is CompanyData))
                    {
                        CompanyData stopCompany = (CompanyData)originalStop.m_owner;
                        color1 = FixedMath.ConvertColor(stopCompany.m_color1);
                        color2 = FixedMath.ConvertColor(stopCompany.m_color2);
                    }
                    else if (m_gameState != null)
                    {
                        color1 = FixedMath.ConvertColor(m_gameState.m_localPlayer.m_playerData.m_companyData.m_color1);
                        color2 = FixedMath.ConvertColor(m_gameState.m_localPlayer.m_playerData.m_companyData.m_color2);
                    }
                    else
                    {
                        color1 = Color.white;
                        color2 = Color.white;
                    }
                    propObject.m_mainMaterial.SetColor("_MaskedColorR0", color1);
                    propObject.m_mainMaterial.SetColor("_MaskedColorG0", color2);
                }
                // Forces the light state to be applied afresh for the new instance.
                this.m_lightsOn = 0;
            }
            var mapObject = (PropObject)this.m_mapObject;
            // Fixed-point coordinates are scaled by 1/1024, so a Y of 2048 becomes 2.0.
            mapObject.transform.position = new Vector3(this.m_position.x * 0.0009765625f, this.m_position.y * 0.0009765625f, this.m_position.z * 0.0009765625f);
            // Only the low 16 bits of m_angle are used, and 65536 steps make a full turn, so 16384
            // gives 90 degrees about the up axis.
            mapObject.transform.rotation = Quaternion.AngleAxis(360f * (this.m_angle & 0xffff) * 0.000015258789f, Vector3.up);
            if ((mapObject.m_lights != null) && (mapObject.m_lights.Length != 0))
            {
                // Lights follow the road that is the parent or, failing that, the grandparent;
                // props with neither get no light change.
                RoadData road = this.m_parent as RoadData;
                if ((road == null) && (this.m_parent != null))
                {
                    road = this.m_parent.m_parent as RoadData;
                }
                if (road != null)
                {
                    bool lightsOn = (this.m_activeState == 1) ? (road.m_lightState == 2) : (this.m_activeState == 2);
                    if (mapObject.m_mainMaterial != null)
                    {
                        // Drives the emissive mask channel: a bright colour above 1 when lit, zero
                        // when off.
                        mapObject.m_mainMaterial.SetColor("_MaskedColorR1", lightsOn ? new Color(3f, 3f, 3f, 1f) : new Color(0f, 0f, 0f, 0f));
                    }
                    // Lights are toggled only when the wanted state differs from m_lightsOn, so
                    // repeated calls with an unchanged state do no work; each light object's
                    // active flag follows m_visible.
                    if (this.m_gameState != null && (!lightsOn || this.m_lightsOn != 2) && (lightsOn || this.m_lightsOn != 1))
                    {
                        foreach (UnityEngine.Light light in mapObject.m_lights)
                        {
                            light.gameObject.active = (this.m_visible);
                            if (lightsOn)
                            {
                                this.m_gameState.m_lightManager.EnableLight(light);
                            }
                            else
                            {
                                this.m_gameState.m_lightManager.DisableLight(light);
                            }
                        }
                    }
                    // Recorded even without a game state, where nothing was toggled.
                    this.m_lightsOn = lightsOn ? 2 : 1;
                }
            }
            if ((this.m_animation != null) && (this.m_mapObject.animation != null))
            {
                // A pending animation plays once at the simulation speed and is then cleared, so
                // later calls don't restart it.
                this.m_mapObject.animation[this.m_animation].speed = (float) this.m_gameState.m_simulationSpeed;
                this.m_mapObject.animation.wrapMode = WrapMode.Once;
                this.m_mapObject.animation.Play(this.m_animation);
                this.m_animation = null;
            }
            base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
        }
    }

    protected override void DestroyMapObject(bool recursiveCall, bool updateChildren)
    {
        // Only pooled instances are returned to the pool. Lights are disabled first, and the back
        // link is cleared so the instance no longer points at this data.
        if (this.m_gameState != null && this.m_mapObject != null)
        {
            var mapObject = (PropObject)this.m_mapObject;
            if ((this.m_gameState != null) && (mapObject.m_lights != null))
            {
                foreach (UnityEngine.Light light in mapObject.m_lights)
                {
                    this.m_gameState.m_lightManager.DisableLight(light);
                }
            }
            this.m_mapObject.m_objectData = null;
            this.m_gameState.m_instancePool.DestroyInstance(this.m_prefabObject, mapObject);
            this.m_mapObject = null;
        }
        // Reset so the next CreateMapObject reapplies the light state.
        this.m_lightsOn = 0;
        base.DestroyMapObject(recursiveCall, updateChildren);
    }

    public virtual void UpdateDivisionVisible()
    {
        // Creates the instance when the prop is visible and m_divisionVisible is 0 or above;
        // otherwise removes it.
        if (this.m_visible && (this.m_divisionVisible >= 0))
        {
            this.CreateMapObject(false, false, false);
        }
        else
        {
            this.DestroyMapObject();
        }
    }

    /// <summary>
    /// Lets subclasses reach PlacementData's CreateMapObject while skipping this class's pooled
    /// instance handling.
    /// </summary>
    protected void BaseCreateMapObject(bool enableCollider, bool recursiveCall, bool updateChildren)
    {
        base.CreateMapObject(enableCollider, recursiveCall, updateChildren);
    }

    public override bool OverlapQuad(FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d, int minY, int maxY, ref FixedBounds3D area, int ignoreMin, int ignoreMax, bool checkAll)
    {
        bool overlaps = false;
        FixedBounds3D bounds;
        // Broad phase: the quad's X/Z box with the given Y range is tested against this prop's
        // bounds, and the exact 2D quad test runs only when they meet.
        bounds.minX = Mathf.Min(Mathf.Min(a.x, b.x), Mathf.Min(c.x, d.x));
        bounds.minY = minY;
        bounds.minZ = Mathf.Min(Mathf.Min(a.z, b.z), Mathf.Min(c.z, d.z));
        bounds.maxX = Mathf.Max(Mathf.Max(a.x, b.x), Mathf.Max(c.x, d.x));
        bounds.maxY = maxY;
        bounds.maxZ = Mathf.Max(Mathf.Max(a.z, b.z), Mathf.Max(c.z, d.z));
        if (this.m_bounds.Overlap(bounds))
        {
            FixedVector2D aa = new FixedVector2D(this.m_bounds.minX, this.m_bounds.maxZ);
            FixedVector2D ba = new FixedVector2D(this.m_bounds.maxX, this.m_bounds.maxZ);
            FixedVector2D ca = new FixedVector2D(this.m_bounds.maxX, this.m_bounds.minZ);
            FixedVector2D da = new FixedVector2D(this.m_bounds.minX, this.m_bounds.minZ);
            if (FixedMath.QuadOverlap2D(aa, ba, ca, da, a, b, c, d))
            {
                // On a hit the quad's corners are added to area at this prop's Y; without checkAll
                // the first hit returns at once.
                area.AddPoint(a.x, this.m_position.y, a.z);
                area.AddPoint(b.x, this.m_position.y, b.z);
                area.AddPoint(c.x, this.m_position.y, c.z);
                area.AddPoint(d.x, this.m_position.y, d.z);
                if (!checkAll)
                {
                    return true;
                }
                overlaps = true;
            }
        }
        return overlaps;
    }

    public override bool OverlapObject(ObjectData o, ref FixedBounds3D area, bool checkAll)
    {
        // A parent or grandparent decides the overlap itself, so the test is handed to it.
        if (this.m_parent == o)
        {
            return o.OverlapObject(this, ref area, checkAll);
        }
        if ((this.m_parent != null) && (this.m_parent.m_parent == o))
        {
            return o.OverlapObject(this, ref area, checkAll);
        }
        // Own children and grandchildren never count as overlapping.
        if (o.m_parent == this)
        {
            return false;
        }
        if ((o.m_parent != null) && (o.m_parent.m_parent == this))
        {
            return false;
        }
        bool overlaps = false;
        if (this.m_bounds.Overlap(o.m_bounds))
        {
            FixedVector2D a = new FixedVector2D(this.m_bounds.minX, this.m_bounds.maxZ);
            FixedVector2D b = new FixedVector2D(this.m_bounds.maxX, this.m_bounds.maxZ);
            FixedVector2D c = new FixedVector2D(this.m_bounds.maxX, this.m_bounds.minZ);
            FixedVector2D d = new FixedVector2D(this.m_bounds.minX, this.m_bounds.minZ);
            // Passes this prop's footprint and Y range to the other object's quad test.
            if (o.OverlapQuad(a, b, c, d, this.m_bounds.minY, this.m_bounds.maxY, ref area, 0, -1, checkAll))
            {
                if (!checkAll)
                {
                    return true;
                }
                overlaps = true;
            }
        }
        return overlaps;
    }

    public override bool Raycast(Vector3 origin, Vector3 direction, ref float closest)
    {
        // Tests a box centred on the prop, twice the radius wide and as tall as the bounds, as
        // five rectangles: four vertical sides and one horizontal face. The nearest hit closer
        // than closest is kept and reported.
        Vector3 localOrigin = origin - (Vector3) this.m_position;
        float radius = FixedMath.FixedToFloat(this.m_radius);
        float diameter = FixedMath.FixedToFloat(this.m_radius << 1);
        float height = FixedMath.FixedToFloat(this.m_bounds.maxY - this.m_bounds.minY);
        bool hit = false;
        float distance = COMath.LineRectIntersect3D(new Vector3(diameter, 0f, 0f), new Vector3(0f, height, 0f), localOrigin + new Vector3(radius, 0f, radius), direction);
        if ((distance >= 0f) && (distance < closest))
        {
            closest = distance;
            hit = true;
        }
        distance = COMath.LineRectIntersect3D(new Vector3(diameter, 0f, 0f), new Vector3(0f, height, 0f), localOrigin + new Vector3(radius, 0f, -radius), direction);
        if ((distance >= 0f) && (distance < closest))
        {
            closest = distance;
            hit = true;
        }
        distance = COMath.LineRectIntersect3D(new Vector3(0f, 0f, diameter), new Vector3(0f, height, 0f), localOrigin + new Vector3(radius, 0f, radius), direction);
        if ((distance >= 0f) && (distance < closest))
        {
            closest = distance;
            hit = true;
        }
        distance = COMath.LineRectIntersect3D(new Vector3(0f, 0f, diameter), new Vector3(0f, height, 0f), localOrigin + new Vector3(-radius, 0f, radius), direction);
        if ((distance >= 0f) && (distance < closest))
        {
            closest = distance;
            hit = true;
        }
        distance = COMath.LineRectIntersect3D(new Vector3(diameter, 0f, 0f), new Vector3(0f, 0f, diameter), localOrigin + new Vector3(radius, 0f, radius), direction);
        if ((distance >= 0f) && (distance < closest))
        {
            closest = distance;
            hit = true;
        }
        return hit;
    }

    public override void SetOverlayColor(bool enabled, Color color, float parameter)
    {
        if (this.m_mapObject)
        {
            MeshRenderer meshRenderer = (MeshRenderer)this.m_mapObject.gameObject.renderer;
            if (enabled)
            {
                // The first enable swaps the shared prefab material for a private copy, so tinting
                // one prop doesn't tint every instance.
                if (meshRenderer.sharedMaterial == this.m_prefabObject.renderer.sharedMaterial)
                {
                    meshRenderer.sharedMaterial = UnityEngine.Object.Instantiate(this.m_prefabObject.renderer.sharedMaterial) as Material;
                }
                meshRenderer.material.SetColor("_EmissiveColor", color);
            }
            else if (meshRenderer.sharedMaterial != this.m_prefabObject.renderer.sharedMaterial)
            {
                // Disabling only clears the tint on a private copy; a renderer still sharing the
                // prefab material has nothing to clear.
                meshRenderer.sharedMaterial.SetColor("_EmissiveColor", new Color(0f, 0f, 0f, 0f));
            }
        }
    }

    public override void EmitParticles(Vector3[] positions, ref int count, int density)
    {
        // The particle count grows with density and radius and is capped by the free slots.
        // Example: density 256 and radius 0 give 256 × 1024 >> 18 = 1 particle, while radius 1024
        // gives 2.
        int particleCount = Mathf.Min((density * (0x400 + this.m_radius)) >> 0x12, positions.Length - count);
        Vector3 position = (Vector3) this.m_position;
        for (int i = 0; i < particleCount; i++)
        {
            // All particles start at the prop's position.
            positions[count++] = position;
        }
        base.EmitParticles(positions, ref count, density);
    }
}
