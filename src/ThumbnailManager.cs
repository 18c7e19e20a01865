/*
 * Renders 64x64 preview textures for assets and caches them for each (object, context) pair.
 * GetPreview always returns a texture straight away: the first time, it allocates one and queues a
 * render, and Update renders up to m_rendersPerFrame queued keys per frame through
 * CreateThumbnail. Person data is combined through a portrait shader blit. Road types, placeable
 * prefabs and other Unity objects are briefly built on the "Preview" layer and drawn by a
 * temporary camera and light. UpdatePreview renders an existing entry again at once with a slowly
 * growing Y rotation, and OnDisable destroys every texture and empties both the cache and the
 * queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ThumbnailManager : Singleton<ThumbnailManager>
{
    
    [Serializable]
    private class AssetKey
    {
        public AssetKey(object obj, object context)
        {
            m_object = obj;
            m_context = context;
        }
        
        public override bool Equals(System.Object obj)
        {
            if (obj == null)
                return false;

            AssetKey p = obj as AssetKey;
            if ((System.Object)p == null)
                return false;

            return (m_object == p.m_object) && (m_context == p.m_context);
        }

        public bool Equals(AssetKey p)
        {
            if ((object)p == null)
                return false;

            return (m_object == p.m_object) && (m_context == p.m_context);
        }

        public override int GetHashCode()
        {
            return m_object.GetHashCode() ^ m_context.GetHashCode();
        }

        public object m_object;
        public object m_context;
    }

    [Serializable]
    private class AssetInfo
    {
        public RenderTexture m_previewTex;
        public float m_currentYRotation;
        public float m_lastThumbTime;
    }

    /// <summary>
    /// Found lazily through the "Weather" tag on the first render that has a renderer.
    /// </summary>
    Fog m_fog = null;

    private Dictionary<AssetKey, AssetInfo> m_thumbnails = new Dictionary<AssetKey, AssetInfo>();
    private Queue<AssetKey> m_queue = new Queue<AssetKey>();

    int m_rendersPerFrame = 1;
    
    void Update()
    {
        // Limit number of thumbnail renders per frame
        for (int i = 0; i < m_rendersPerFrame; i++)
        {
            if (m_queue.Count > 0)
            {
                AssetKey key = m_queue.Dequeue();
                AssetInfo assetInfo;
                // The key is normally already present, because InternalGetPreview adds the entry
                // before queueing it; the else branch covers a queued key with no entry.
                if (m_thumbnails.TryGetValue(key, out assetInfo))
                {
                    // force is false, so CreateThumbnail renders only when the texture is missing
                    // or has never been rendered.
                    CreateThumbnail(key.m_object, ref assetInfo, false);
                }
                else
                {
                    assetInfo = new AssetInfo();
                    CreateThumbnail(key.m_object, ref assetInfo, false);
                    m_thumbnails.Add(key, assetInfo);
                }
            }
        }
    }

    void OnDisable()
    {
        foreach (KeyValuePair<AssetKey, AssetInfo> entry in m_thumbnails)
        {
            DestroyImmediate(entry.Value.m_previewTex);
        }
        m_thumbnails = new Dictionary<AssetKey, AssetInfo>();
        m_queue = new Queue<AssetKey>();
    }

    /// <summary>
    /// Generates meshes depth-first through the child list. Each failure is logged and the walk
    /// continues with that object's children.
    /// </summary>
    private void GenerateMesh(ObjectData o)
    {
        try
        {
            o.GenerateMesh();
        }
        catch (Exception e)
        {
            AllaNia.Error(LogLevel.Core, e.Message + "\n" + e.StackTrace);
        }

        for (ObjectData c = o.m_children; c != null; c = c.m_nextChild)
            GenerateMesh(c);
    }

    /// <summary>
    /// Renders only when the texture is null, has never been rendered, or force is set. The time is
    /// recorded first, so the entry counts as rendered even when nothing could be drawn.
    /// </summary>
    private void CreateThumbnail(System.Object obj, ref AssetInfo info, bool force)
    {
        if (info.m_previewTex == null || info.m_lastThumbTime == 0.0f || force == true)
        {
            info.m_lastThumbTime = Time.time;

            if (info.m_previewTex == null)
            {
                info.m_previewTex = new RenderTexture(64, 64, 24, RenderTextureFormat.ARGB32);
                AllaNia.Log(LogLevel.ThumbnailManager, "64x64 thumbnail allocated for " + obj);
            }

            // Each face layer uses element 0 of its array and is composited onto the preview
            // texture in one blit.
            PersonDataStore.PersonInfo personInfo = Utilities.SafeCast<PersonDataStore.PersonInfo>(obj);
            if (personInfo != null)
            {
                Material mat = new Material(Shader.Find("Custom/PortraitShaderBlit"));


                mat.mainTexture = personInfo.m_head[0];
                mat.SetTexture("_MaskTex", personInfo.m_headMask[0]);
                mat.SetTexture("_MainTexB", personInfo.m_hair[0]);
                mat.SetTexture("_MaskTexB", personInfo.m_hairMask[0]);
                mat.SetTexture("_MainTexC", personInfo.m_eyes[0]);
                mat.SetTexture("_MainTexD", personInfo.m_eyeBrows[0]);
                mat.SetTexture("_MainTexE", personInfo.m_mouth[0]);
                mat.SetTexture("_MainTexF", personInfo.m_moustaches[0]);
                mat.SetTexture("_MaskTexF", personInfo.m_moustachesMask[0]);
                mat.SetTexture("_MainTexG", personInfo.m_nose[0]);
                mat.SetTexture("_MainTexH", personInfo.m_glasses[0]);
                mat.SetTexture("_MainTexI", personInfo.m_shirt[0]);
                mat.SetTexture("_MaskTexI", personInfo.m_shirtMask[0]);

                mat.SetColor("_MaskedColorR1", personInfo.m_shirtColor);
                mat.SetColor("_MaskedColorG0", personInfo.m_hairColor);
                mat.SetColor("_MaskedColorB1", personInfo.m_hatColor);
                mat.SetColor("_MaskedColorB0", personInfo.m_skinColor);

                Graphics.Blit(personInfo.m_head[0], info.m_previewTex, mat);

                DestroyImmediate(mat);
            }
            else
            {
                // The camera is disabled so it draws only on the explicit cam.Render call further
                // down.
                GameObject camObj = new GameObject("PreviewCamera", typeof(Camera));

                GameObject lightObj = new GameObject("PreviewLight", typeof(Light));
                Light lightComp = lightObj.light;
                lightComp.type = LightType.Directional;
                lightComp.shadows = LightShadows.Soft;
                Camera cam = camObj.camera;
                cam.enabled = false;

                cam.targetTexture = info.m_previewTex;
                cam.backgroundColor = new Color(0.0f, 0.0f, 0.0f, 0.0f);
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.ResetAspect();

                // Restricts the camera to the Preview layer; the object is moved onto that layer
                // before rendering.
                cam.cullingMask = 1 << LayerMask.NameToLayer("Preview");

                float radius = 10.0f;

                GameObject go = null;

                RoadTypeDataStore.RoadTypeInfo roadTypeInfo = Utilities.SafeCast<RoadTypeDataStore.RoadTypeInfo>(obj);
                GameObject prefab = Utilities.SafeCast<GameObject>(obj);

                PlaceableObject poPrefab = null;
                if (prefab != null)
                {
                    poPrefab = prefab.GetComponent<PlaceableObject>();
                }

                if (roadTypeInfo != null)
                {
                    RoadData oad = new RoadData();
                    oad.m_typeInfo = roadTypeInfo;
                    oad.m_type = roadTypeInfo.m_type;

                    oad.m_segments = new RoadSegmentData[1];
                    oad.m_segments[0] = new RoadSegmentData();
                    // The segment is at least 12288 long, or the road width if that is larger.
                    // With 12288 the control points fall at z -6144, -3072, 3072 and 6144, centred
                    // on the origin.
                    int thumbnailLength = Mathf.Max(12288, oad.m_type.GetWidth());
                    oad.m_segments[0].m_length = thumbnailLength;
                    oad.m_segments[0].m_v1 = new FixedVector3D(0, 0, -thumbnailLength >> 1);
                    oad.m_segments[0].m_v2 = new FixedVector3D(0, 0, -thumbnailLength >> 2);
                    oad.m_segments[0].m_v3 = new FixedVector3D(0, 0, thumbnailLength >> 2);
                    oad.m_segments[0].m_v4 = new FixedVector3D(0, 0, thumbnailLength >> 1);

                    oad.m_length = thumbnailLength;

                    oad.UpdateLaneData(true, true);

                    // Force round-about style
                    for (int l = 0; l < oad.m_lanes.Length; l++)
                    {
                        if ((oad.m_lanes[l].m_typeMask & (RoadLane.Regular | RoadLane.BusLane)) != 0)
                        {
                            oad.m_lanes[l].m_directions = 1;
                        }
                    }

                    oad.GenerateChildren();
                    oad.CreateMapObject(false);
                    GenerateMesh(oad);
                    oad.SetVisible(true);
                    go = oad.m_mapObject.gameObject;
                }
                else if (poPrefab != null)
                {
                    PlacementData data = poPrefab.CreatePlacementData();
                    if (data is BuildingData)
                    {
                        BuildingData building = (BuildingData)data;
                        // The seed comes from the building's generated height, so the random
                        // colours are the same for the same height.
                        UInt64 seed = FixedMath.CalculateSeed(building.m_prefabObject.m_generatedInfo.m_height);
                        building.RandomizeColors(ref seed);
                    }
                    data.GenerateChildren();
                    data.CreateMapObject(false);
                    GenerateMesh(data);
                    data.SetVisible(true);
                    go = data.m_mapObject != null ? data.m_mapObject.gameObject : null;
                }
                else
                {
                    UnityEngine.Object unityObj = Utilities.SafeCast<UnityEngine.Object>(obj);
                    if (unityObj != null)
                    {
                        go = (GameObject)Instantiate(unityObj);
                    }
                }

                if (go != null)
                {
                    LODGroup[] lodGroups = go.GetComponentsInChildren<LODGroup>();
                    foreach (LODGroup lod in lodGroups)
                    {
                        Destroy(lod);
                    }

                    Utilities.SetLayerRecursively(go.transform, LayerMask.NameToLayer("Preview"));

                    // Adds the Preview layer to each light's culling mask so the object's own
                    // lights still affect it after the layer change.
                    Light[] lights = go.GetComponentsInChildren<Light>();
                    foreach (Light light in lights)
                    {
                        light.cullingMask |= 1 << (LayerMask.NameToLayer("Preview") & 31);
                    }

                    Renderer renderer = go.GetComponentInChildren<Renderer>();
                    if (renderer != null)
                    {
                        // Visualize bounds
                        AllaNia.DrawBounds(renderer.bounds, Color.red);

                        // The radius is the largest bounds extent. With extents (1, 3, 2) it is 3,
                        // so the camera sits at centre + (-6, 3.6, -3) looking at the centre, and
                        // the light copies that position and rotation.
                        radius = Mathf.Max(Mathf.Max(renderer.bounds.extents.x, renderer.bounds.extents.y), renderer.bounds.extents.z);
                        cam.transform.position = renderer.bounds.center + new Vector3(-2.0f, 1.2f, -1.0f) * radius;
                        cam.transform.LookAt(renderer.bounds.center);
                        lightObj.transform.position = cam.transform.position;
                        lightObj.transform.rotation = cam.transform.rotation;

                        // The rotation is applied after the camera has been placed from the
                        // unrotated bounds.
                        go.transform.rotation = Quaternion.Euler(0.0f, info.m_currentYRotation, 0.0f);

                        if (m_fog == null)
                        {
                            GameObject weather = GameObject.FindGameObjectWithTag("Weather");
                            if (weather != null)
                                m_fog = weather.GetComponent<Fog>();
                        }

                        // Fog is turned off only for this render and then put back to the enabled
                        // state it had before.
                        bool fog = false;
                        // Temporarily disable the fog
                        if (m_fog != null)
                        {
                            fog = m_fog.enabled;
                            m_fog.enabled = false;
                        }
                        Shader.SetGlobalVector("_TreeSoftOcclusionCameraPosition", renderer.bounds.center);
                        cam.Render();
                        if (m_fog != null)
                            m_fog.enabled = fog;
                    }
                    DestroyImmediate(go);
                }

                DestroyImmediate(lightObj);
                DestroyImmediate(camObj);
            }

            AllaNia.Log(LogLevel.ThumbnailManager, "Updated thumbnail for " + obj);
        }
    }

    /// <summary>
    /// Only acts on keys that already have an entry. It turns the object by 15 degrees per second
    /// of frame time and renders immediately with force, outside the queue.
    /// </summary>
    internal void InternalUpdatePreview(System.Object obj, System.Object context)
    {
        AssetKey key = new AssetKey(obj, context);
        AssetInfo assetInfo;
        if (m_thumbnails.TryGetValue(key, out assetInfo))
        {
            assetInfo.m_currentYRotation += Time.deltaTime * 15.0f;
            CreateThumbnail(obj, ref assetInfo, true);
        }
    }

    /// <summary>
    /// Returns a texture that may still be blank. A new key gets its texture allocated at once and
    /// is queued; an existing entry that has not been rendered is queued again only if the linear
    /// scan does not find it in the queue already.
    /// </summary>
    internal Texture InternalGetPreview(System.Object obj, System.Object context)
    {
        AssetKey key = new AssetKey(obj, context);
        AssetInfo assetInfo;
        if (m_thumbnails.TryGetValue(key, out assetInfo))
        {
            if (assetInfo.m_lastThumbTime == 0.0f)
            {
                foreach (AssetKey k in m_queue)
                {
                    if (k.Equals(key))
                    {
                        return assetInfo.m_previewTex;
                    }
                }
                m_queue.Enqueue(key);
            }
            return assetInfo.m_previewTex;
        }
        else
        {
            assetInfo = new AssetInfo();
            assetInfo.m_previewTex = new RenderTexture(64, 64, 24, RenderTextureFormat.ARGB32);
            m_thumbnails.Add(key, assetInfo);
            foreach (AssetKey k in m_queue)
            {
                if (k.Equals(key))
                {
                    return assetInfo.m_previewTex;
                }
            }
            m_queue.Enqueue(key);
        }
        return assetInfo.m_previewTex;
    }

    /// <summary>
    /// Static entry points that forward to the singleton instance.
    /// </summary>
    public static Texture GetPreview(System.Object obj, System.Object context)
    {
        return Singleton<ThumbnailManager>.instance.InternalGetPreview(obj, context);
    }

    public static void UpdatePreview(System.Object obj, System.Object context)
    {
        Singleton<ThumbnailManager>.instance.InternalUpdatePreview(obj, context);
    }
}
