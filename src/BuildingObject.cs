/*
 * Configures a placeable building prefab and builds its runtime geometry. calculateBaseArea and
 * CalculateCollisionArea read the child meshes and write ground-level edges, a footprint polygon
 * and a height into the GeneratedBuildingInfo asset. At runtime GenerateMesh combines those edges
 * with the placed BuildingData. It extrudes a textured wall down to the base height on a child
 * object that it creates and destroys as needed. For buildings with an LOD2 index it hands the
 * base to the LOD manager instead. SetCurrentLod swaps the renderer between the full mesh and two
 * lower-detail mesh and material pairs, and OnDestroy releases the meshes and materials this
 * object created.
 */
using System;
using UnityEngine;

public class BuildingObject : PlaceableObject
{
	[System.NonSerialized]
	GameObject m_baseObject;
	public GeneratedBuildingInfo m_generatedInfo;
	public bool m_blockBaseArea = true;
	public GameObject m_basePrefab;
	public CityData.AreaType m_areaType;
	public int m_homeCount;
	public int m_workPlaceCount;
	public int m_recreationValue;
	public bool m_spawnAutomatically;
	public bool m_generatePavement;
	public ColorPalette m_colorPalette1;
	public ColorPalette m_colorPalette2;
	public int m_roadDistance;
	public int m_clearance;
	public VehicleObject m_vehiclePrefab;
	public int m_vehicleProbability;
	public int[] m_doorPositions;
	public int[] m_pavementPositions;
	public Mesh m_lod1Mesh;
	public Mesh m_lod2Mesh;
	public Material m_lod1Material;
	public Material m_lod2Material;
	[System.NonSerialized]
	public Mesh m_mainMesh;
	[System.NonSerialized]
	public Material m_mainMaterial;
	[System.NonSerialized]
	Material m_baseMaterial;
	[System.NonSerialized]
	public int m_currentLod;
	[System.NonSerialized]
	Vector3[] m_bVertices;
	[System.NonSerialized]
	Vector3[] m_bNormals;
	[System.NonSerialized]
	Vector2[] m_bUvs;
	[System.NonSerialized]
	int[] m_bTriangles;
	[System.NonSerialized]
	Mesh m_bMesh;
	[System.NonSerialized]
	MeshRenderer m_meshRenderer;
	[System.NonSerialized]
	MeshFilter m_meshFilter;
	public float m_colorBrightness = 2.0f;
	public float m_lodBias = 1.0f;
	[System.NonSerialized]
	public Rect m_lod2AtlasRect;

	void OnDestroy()
	{
		m_bVertices = null;
		m_bNormals = null;
		m_bUvs = null;
		m_bTriangles = null;

		if(m_bMesh != null)
		{
			Destroy(m_bMesh);
			m_bMesh = null;
		}

		if(m_mainMaterial != null)
		{
			Destroy(m_mainMaterial);
			m_mainMaterial = null;
		}

		// The LOD1 and LOD2 materials are destroyed only once a non-zero level has been recorded
		// by SetCurrentLod.
		if(m_currentLod != 0)
		{
			if(m_lod1Material != null)
			{
				Destroy(m_lod1Material);
				m_lod1Material = null;
			}

			if(m_lod2Material != null)
			{
				Destroy(m_lod2Material);
				m_lod2Material = null;
			}
		}

		if(m_baseMaterial != null)
		{
			Destroy(m_baseMaterial);
			m_baseMaterial = null;
		}
	}

	public void SetCurrentLod(int lod)
	{
		// Components are looked up on the first call, and the mesh the filter holds at that moment
		// becomes the full-detail mesh, so the first call must come before the filter is switched
		// to another mesh.
		if(m_meshFilter == null)
		{
			m_meshFilter = GetComponent<MeshFilter>();
			m_meshRenderer = GetComponent<MeshRenderer>();
			m_mainMesh = m_meshFilter.sharedMesh;
		}

		m_currentLod = lod;

		// Level 1 is full detail, and 2 and 3 select the two lower-detail pairs; any other value
		// only records the level and leaves the renderer unchanged.
		if(lod == 1)
		{
			m_meshFilter.sharedMesh = m_mainMesh;
			m_meshRenderer.sharedMaterial = m_mainMaterial;
		}
		else if(lod == 2)
		{
			m_meshFilter.sharedMesh = m_lod1Mesh;
			m_meshRenderer.sharedMaterial = m_lod1Material;
		}
		else if(lod == 3)
		{
			m_meshFilter.sharedMesh = m_lod2Mesh;
			m_meshRenderer.sharedMaterial = m_lod2Material;
		}
	}

	public override void FinalizeMesh()
	{
		// Dropping the scratch arrays is harmless for later regeneration because GenerateMesh
		// reallocates them when it finds them null.
		m_bVertices = null;
		m_bNormals = null;
		m_bUvs = null;
		m_bTriangles = null;

		base.FinalizeMesh();
	}

	public override void UnFinalizeMesh()
	{
		base.UnFinalizeMesh();
	}

	////////////////////////////////////////////////////////////////////////////
	// generates a base wall below every edge along the perimeter of the object
	////////////////////////////////////////////////////////////////////////////
	public override void GenerateMesh()
	{
		if(m_objectData == null)
		{
			return;
		}

		// m_objectData must be a BuildingData here; CreatePlacementData below produces one.
		BuildingData data = (BuildingData)m_objectData;
		Mesh baseMesh = null;

		////////////////////////////////////////////////////////////////////////////
		// create or destroy the base if it's needed or not
		////////////////////////////////////////////////////////////////////////////
		if(data.m_baseHeight > 51 && m_basePrefab != null && data.m_lod2BuildingIndex == -1)
		{
			// create the mesh data that will fit the entire base
			int vertCount = m_generatedInfo.m_baseArea.Length;
			// Each edge takes four ints in m_baseArea and becomes four vertices and six indices,
			// so the vertex count equals the array length and the index count is length × 6 / 4;
			// three edges give 12 ints, 12 vertices and 72 >> 2 = 18 indices.
			int indByteCount = m_generatedInfo.m_baseArea.Length * 6 >> 2;
			if(m_bVertices == null || m_bVertices.Length != vertCount)
			{
				m_bVertices = new Vector3[vertCount];
				m_bNormals = new Vector3[vertCount];
				m_bUvs = new Vector2[vertCount];
			}
			if(m_bTriangles == null || m_bTriangles.Length != indByteCount)
			{
				m_bTriangles = new int[indByteCount];
			}

			// instantiate the prefab if needed for this building
			if(m_baseObject == null)
			{
				m_baseObject = (GameObject)GameObject.Instantiate(m_basePrefab);
				m_baseObject.transform.parent = transform; // parent it to the building.
			}

			// update the transform of the base model so that the tiling works out
			m_baseObject.transform.localPosition = Vector3.zero;
			m_baseObject.transform.localRotation = Quaternion.identity;

			// instantiate the base's material if needed
			MeshRenderer baseMeshRenderer = m_baseObject.GetComponent<MeshRenderer>();

			// A fresh copy of the prefab's material is made on each call and the previous copy is
			// destroyed, so the color set below applies to this building only and repeated calls
			// don't pile up materials.
			baseMeshRenderer.material = (Material)GameObject.Instantiate((Material)m_basePrefab.renderer.sharedMaterial);
			if(m_baseMaterial != null)
			{
				Destroy(m_baseMaterial);
			}
			// Keeping the copy lets the next call or the teardown destroy it. The SetColor call
			// below unpacks m_color1 as ARGB bytes (bits 16–23 red, 8–15 green, 0–7 blue, 24–31
			// alpha), each divided by 255; 0xFF804020 gives about (0.50, 0.25, 0.13, 1.0).
			m_baseMaterial = baseMeshRenderer.material;

			// and set the color/mask in the material
			baseMeshRenderer.material.SetColor("_MaskedColorR0", new Color(((float)((data.m_color1 >> 16) & 0xff)) / 255.0f, ((float)((data.m_color1 >> 8) & 0xff)) / 255.0f, ((float)((data.m_color1 >> 0) & 0xff)) / 255.0f, ((float)((data.m_color1 >> 24) & 0xff)) / 255.0f));

			// next get the mesh that'll be rendered
			MeshFilter baseMeshFilter = m_baseObject.GetComponent<MeshFilter>();
			// If the base object already carries a mesh, it is reused and rewritten below;
			// otherwise a new mesh is created and tracked in m_bMesh.
			baseMesh = baseMeshFilter.sharedMesh;

			// check to see if we need to create a new instance
			if(baseMesh == null)
			{
				baseMesh = new Mesh();

				// destroy the existing mesh if it exists.
				if(m_bMesh != null)
				{
					Destroy(m_bMesh);
				}
				m_bMesh = baseMesh;

				baseMeshFilter.sharedMesh = baseMesh;
			}
		}
		else if(m_baseObject != null)
		{
			// destroy the mesh if it's allocated
			if(m_bMesh != null)
			{
				Destroy(m_bMesh);
				m_bMesh = null;
			}

			// and destroy the base material
			if(m_baseMaterial != null)
			{
				Destroy(m_baseMaterial);
				m_baseMaterial = null;
			}

			// Destroying the child last and nulling the field lets a later call that needs a base
			// again instantiate a fresh one.
			Destroy(m_baseObject);
			m_baseObject = null;
		}

		////////////////////////////////////////////////////////////////////////////
		// regenerate the mesh based off the new parameters
		////////////////////////////////////////////////////////////////////////////
		if(data.m_baseHeight > 51 && m_basePrefab != null && data.m_lod2BuildingIndex == -1)
		{
			int vertCount = 0;
			int indCount = 0;
			// The wall drops from ground level by the base height. u advances by edge length / 12,
			// and v runs from 1 at the top to 1 − height / 12 at the bottom, so the texture
			// repeats every 12 units both ways. A base height of 3 gives lengthMax 0.75, and a
			// 6-unit edge moves u by 0.5.
			Vector3 baseVector = new Vector3(0.0f, -FixedMath.FixedToFloat(data.m_baseHeight), 0.0f);
			float length = 0.0f;

			float lengthMax = 1.0f - (FixedMath.FixedToFloat(data.m_baseHeight) * (1.0f / 12.0f));

			for(int i = 0; i < m_generatedInfo.m_baseArea.Length; i += 4)
			{
				// get the left/right sides for this triangle
				Vector3 left = new Vector3(FixedMath.FixedToFloat(m_generatedInfo.m_baseArea[i + 0]), 0.0f, FixedMath.FixedToFloat(m_generatedInfo.m_baseArea[i + 1]));
				Vector3 right = new Vector3(FixedMath.FixedToFloat(m_generatedInfo.m_baseArea[i + 2]), 0.0f, FixedMath.FixedToFloat(m_generatedInfo.m_baseArea[i + 3]));

				// calculate the normal for this side
				Vector3 normal = Vector3.Normalize(new Vector3(left.z - right.z, 0.0f, right.x - left.x));

				// store the two corners of this side.
				m_bVertices[vertCount + 0] = left;
				// The normal is the edge direction turned a quarter turn in the XZ plane, so the
				// edge's winding decides which way the wall faces: left (0,0,0) to right (1,0,0)
				// gives (0,0,1).
				m_bNormals[vertCount + 0] = normal;
				m_bUvs[vertCount + 0] = new Vector2(length,  1);
				
				m_bVertices[vertCount + 1] = left + baseVector;
				m_bNormals[vertCount + 1] = normal;
				m_bUvs[vertCount + 1] = new Vector2(length, lengthMax);

				// u is accumulated across edges, so consecutive edges continue the texture instead
				// of restarting it.
				length += Vector3.Distance(left, right) * (1.0f / 12.0f);

				m_bVertices[vertCount + 2] = right;
				m_bNormals[vertCount + 2] = normal;
				m_bUvs[vertCount + 2] = new Vector2(length, 1);

				m_bVertices[vertCount + 3] = right + baseVector;
				m_bNormals[vertCount + 3] = normal;
				m_bUvs[vertCount + 3] = new Vector2(length, lengthMax);

				// Two triangles (0,1,2) and (2,1,3) form the quad: top-left, bottom-left,
				// top-right, then top-right, bottom-left, bottom-right.
				m_bTriangles[indCount++] = vertCount + 0;
				m_bTriangles[indCount++] = vertCount + 1;
				m_bTriangles[indCount++] = vertCount + 2;
				m_bTriangles[indCount++] = vertCount + 2;
				m_bTriangles[indCount++] = vertCount + 1;
				m_bTriangles[indCount++] = vertCount + 3;

				vertCount += 4;
			}
		}

		////////////////////////////////////////////////////////////////////////////
		// update the final mesh if we're using one
		////////////////////////////////////////////////////////////////////////////
		if(baseMesh != null)
		{
			// Clearing first lets the vertex count change without the old triangle list pointing
			// at missing vertices; triangles are assigned last for the same reason.
			baseMesh.Clear();
			baseMesh.vertices = m_bVertices;
			baseMesh.normals = m_bNormals;
			// Tangents are derived from the finished arrays, so they need all four arrays filled
			// first.
			baseMesh.tangents = Utilities.CalculateTangents(m_bTriangles, m_bVertices, m_bUvs, m_bNormals);
			baseMesh.uv = m_bUvs;
			baseMesh.triangles = m_bTriangles;

			// set the lod group size relative to the base height.
			LODGroup group = m_baseObject.GetComponent<LODGroup>();
			// A base height of 3 gives a group size of 24.
			group.size = (FixedMath.FixedToFloat(data.m_baseHeight) * 8.0f);
		}

		if(data.m_lod2BuildingIndex != -1 && data.m_prefabObject.m_basePrefab != null)
		{
			// Buildings with an LOD2 index get no child base here; the LOD manager updates their
			// base instead, provided the prefab has a base prefab.
			data.m_gameState.m_lodManager.UpdateBase(data);
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// create PlacementData
	////////////////////////////////////////////////////////////////////////////
	public override PlacementData CreatePlacementData()
	{
		// Links the new placement data back to this prefab; GenerateMesh and the gizmos cast
		// m_objectData to BuildingData.
		return new BuildingData { m_prefabObject = this };
	}

	public void CalculateCollisionArea()
	{
		// Every child mesh is scanned: vertices within 0.1 of y = 0 count as ground points and the
		// rest set the height. Since maxHeight starts at 0, geometry lying entirely below ground
		// yields a height of 0.
		MeshFilter[] meshFilters = GetComponentsInChildren<MeshFilter>();

		float maxHeight = 0.0f;
		int inPlane = 0;

		for(int j = 0; j < meshFilters.Length; j++)
		{
			Vector3[] verts = meshFilters[j].sharedMesh.vertices;

			for(int i = 0; i < verts.Length; i++)
			{
				if((verts[i].y > -0.1f) && (verts[i].y < 0.1f))
				{
					inPlane++;
				}
				else
				{
					maxHeight = Mathf.Max(maxHeight, verts[i].y);
				}
			}
		}

		// Height is stored as a truncated ×1024 integer, so 7.5 becomes 7680.
		m_generatedInfo.m_height = (int)(maxHeight * 1024.0f);

		float[] angles = new float[inPlane];
		Vector2[] positions = new Vector2[inPlane];

		inPlane = 0;

		for(int j = 0; j < meshFilters.Length; j++)
		{
			Vector3[] verts = meshFilters[j].sharedMesh.vertices;

			for(int i = 0; i < verts.Length; i++)
			{
				if((verts[i].y > -0.1f) && (verts[i].y < 0.1f))
				{
					Vector2 vertPos = new Vector2(verts[i].x, verts[i].z);
					float vertSqrMag = vertPos.sqrMagnitude;

					// Keys are negative squared distances, so Array.Sort puts the ground points
					// farthest from the origin first; positions[0] is then an extreme point and
					// serves as the hull's start.
					angles[inPlane] = -vertSqrMag;
					positions[inPlane] = vertPos;
					inPlane++;
				}
			}
		}
		
		Array.Sort(angles, positions);

		// run the convex hull algorithm
		inPlane = Mathf.Min(positions.Length, 1);
		while(inPlane < positions.Length)
		{
			// base our direction looking at the last two points
			Vector2 dir = positions[inPlane - 1] - positions[Mathf.Max(0, inPlane - 2)];

			// The first step has no previous edge, so the direction from the origin to the start
			// point is used.
			if(inPlane == 1)
			{
				dir = positions[inPlane - 1];
			}

			// find the edge farthest starboard of that direction
			Vector2 mostStarboard = Vector2.zero;
			int mostStarboardIndex = 0;

			for(int i = inPlane; i < positions.Length; i++)
			{
				Vector2 dirHyp = positions[i] - positions[inPlane - 1];
				Vector2 centerHyp = positions[i] - positions[0];
				Vector2 checkHyp = positions[i] - positions[Mathf.Max(0, inPlane - 2)];

				float dirHypMagSqr = dirHyp.sqrMagnitude;

				// Candidates within 0.5 units of the last hull point or of the start point are
				// ignored, which collapses clustered or duplicate vertices.
				if(dirHypMagSqr > 0.25f && centerHyp.sqrMagnitude > 0.25f)
				{
					// The first acceptable candidate is taken outright. After that, a candidate
					// replaces the best one if it lies further to one side of it, and a 0.001
					// tolerance lets the longer candidate win near-collinear ties. The inner test
					// keeps only candidates on the correct side of the previous edge's direction.
					if((((dirHyp.x * mostStarboard.y) - (dirHyp.y * mostStarboard.x)) < Mathf.Sign(dirHypMagSqr - mostStarboard.sqrMagnitude) * 0.001f) || mostStarboardIndex == 0)
					{
						if(((checkHyp.x * dir.y) - (checkHyp.y * dir.x)) >= 0)
						{
							mostStarboard = dirHyp;
							mostStarboardIndex = i;
						}
					}
				}
			}

			// No candidate left means the hull is complete.
			if(mostStarboardIndex == 0)
			{
				break;
			}

			// Stops once the chosen point and the last hull point lie on opposite sides of the
			// line through the origin and the start point, that is, when the wrap has come back
			// round past the start.
			float starboardLineResult = (positions[mostStarboardIndex].x * positions[0].y) - (positions[mostStarboardIndex].y * positions[0].x);
			float portLineResult = (positions[inPlane - 1].x * positions[0].y) - (positions[inPlane - 1].y * positions[0].x);
			if(starboardLineResult >= 0.0f && portLineResult < 0.0f)
			{
				break;
			}

			// and add it to our list
			Vector2 tempPos = positions[inPlane];
			positions[inPlane++] = positions[mostStarboardIndex];
			positions[mostStarboardIndex] = tempPos;
		}


		// and clean the verts out... they need to be just slightly inside
		for(int iter = 0; iter < 3; iter++)
		{
			// Up to three passes drop points that stand off the chord between the previous kept
			// point and the next point by less than 2% of the chord's length, removing
			// near-collinear and inward vertices; fewer than three points ends the cleanup.
			if(inPlane < 3)
			{
				break;
			}

			int numPoints = inPlane;
			inPlane = 0;
			for(int i = 0; i < numPoints; i++)
			{
				// Points are compacted in place, so the previous neighbor is the last kept point,
				// or the old last point while none has been kept yet.
				Vector2 port = positions[(inPlane + numPoints - 1) % numPoints];
				Vector2 center = positions[i];
				Vector2 starboard = positions[(i + 1) % numPoints];
				Vector2 l1 = starboard - port;
				Vector2 l2 = center - port;
				if((l2.x * l1.y) - (l2.y * l1.x) < l1.sqrMagnitude * -0.02f)
				{
					positions[(inPlane++)] = center;
				}
			}
		}

		// The output interleaves x and z as truncated ×1024 integers, so (2.5, −1.25) becomes
		// 2560, −1280.
		m_generatedInfo.m_collisionArea = new int[inPlane * 2];
		for(int i = 0; i < inPlane; i++)
		{
			m_generatedInfo.m_collisionArea[(i << 1) + 0] = (int)(positions[i].x * 1024.0f);
			m_generatedInfo.m_collisionArea[(i << 1) + 1] = (int)(positions[i].y * 1024.0f);
		}
	}

	////////////////////////////////////////////////////////////////////////////
	// call this in the editor to calculate the edges of the base area.
	////////////////////////////////////////////////////////////////////////////
	public void calculateBaseArea()
	{
		// A triangle with exactly two vertices within 0.04 of y = 0 contributes the edge between
		// them, and fully flat triangles are skipped. The first pass counts edges and the second
		// fills them using identical tests, so the array is filled exactly.
		MeshFilter[] meshFilters = GetComponentsInChildren<MeshFilter>();
		int triCount = 0;

		for(int j = 0; j < meshFilters.Length; j++)
		{
			Vector3[] verts = meshFilters[j].sharedMesh.vertices;
			int[] inds = meshFilters[j].sharedMesh.triangles;

			for(int i = 0; i < inds.Length; i += 3)
			{
				int a_i = inds[i + 0];
				int b_i = inds[i + 1];
				int c_i = inds[i + 2];

				bool aFlat = (verts[a_i].y > -0.04f) && (verts[a_i].y < 0.04f);
				bool bFlat = (verts[b_i].y > -0.04f) && (verts[b_i].y < 0.04f);
				bool cFlat = (verts[c_i].y > -0.04f) && (verts[c_i].y < 0.04f);

				if(aFlat && bFlat && cFlat)
				{
					continue;
				}

				if((aFlat && bFlat) || (bFlat && cFlat) || (cFlat && aFlat))
				{
					triCount++;
				}
			}
		}

		m_generatedInfo.m_baseArea = new int[triCount * 4];

		triCount = 0;

		for(int j = 0; j < meshFilters.Length; j++)
		{
			Vector3[] verts = meshFilters[j].sharedMesh.vertices;
			int[] inds = meshFilters[j].sharedMesh.triangles;

			for(int i = 0; i < inds.Length; i += 3)
			{
				int a_i = inds[i + 0];
				int b_i = inds[i + 1];
				int c_i = inds[i + 2];

				bool aFlat = (verts[a_i].y > -0.04f) && (verts[a_i].y < 0.04f);
				bool bFlat = (verts[b_i].y > -0.04f) && (verts[b_i].y < 0.04f);
				bool cFlat = (verts[c_i].y > -0.04f) && (verts[c_i].y < 0.04f);

				if(aFlat && bFlat && cFlat)
				{
					continue;
				}

				// Edges keep the triangle's winding order (a→b, b→c, c→a), which GenerateMesh uses
				// to orient each wall's normal.
				if(aFlat && bFlat)
				{
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[a_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[a_i].z);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[b_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[b_i].z);
				}
				else if(bFlat && cFlat)
				{
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[b_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[b_i].z);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[c_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[c_i].z);
				}
				else if(cFlat && aFlat)
				{
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[c_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[c_i].z);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[a_i].x);
					m_generatedInfo.m_baseArea[triCount++] = FixedMath.FloatToFixed(verts[a_i].z);
				}
			}
		}
	}

	void OnDrawGizmosSelected()
	{
		// Yellow: the collision polygon in local space, drawn as a prism from the base height
		// below ground up to the building height; starting at the last point closes the outline.
		if(m_generatedInfo.m_collisionArea != null && m_generatedInfo.m_collisionArea.Length > 0)
		{
			Gizmos.color = Color.yellow;

			Vector3 baseHeight = new Vector3(0.0f, (m_objectData == null ? 0.0f : ((BuildingData)m_objectData).m_baseHeight) * -(1.0f / 1024.0f), 0.0f);
			Vector3 objHeight = new Vector3(0.0f, m_generatedInfo.m_height * (1.0f / 1024.0f), 0.0f);
			Vector3 startPos = transform.TransformPoint(m_generatedInfo.m_collisionArea[m_generatedInfo.m_collisionArea.Length - 2] * (1.0f / 1024.0f), 0.0f, m_generatedInfo.m_collisionArea[m_generatedInfo.m_collisionArea.Length - 1] * (1.0f / 1024.0f));

			for(int i = 0; i < m_generatedInfo.m_collisionArea.Length; i += 2)
			{
				Vector3 endPos = transform.TransformPoint(m_generatedInfo.m_collisionArea[i] * (1.0f / 1024.0f), 0.0f, m_generatedInfo.m_collisionArea[i + 1] * (1.0f / 1024.0f));
				Gizmos.DrawLine(startPos + baseHeight, endPos + baseHeight);
				Gizmos.DrawLine(endPos + baseHeight, endPos + objHeight);
				Gizmos.DrawLine(startPos + objHeight, endPos + objHeight);
				startPos = endPos;
			}
		}

		// Cyan: the placed data's m_collisionArea2, drawn without TransformPoint so its corners
		// are used as given, with heights relative to the placed y position.
		if(m_objectData != null && m_clearance != 0 && ((BuildingData)m_objectData).m_collisionArea2 != null)
		{
			FixedVector2D[] corners = ((BuildingData)m_objectData).m_collisionArea2;

			Gizmos.color = Color.cyan;

			Vector3 baseHeight = new Vector3(0.0f, (((BuildingData)m_objectData).m_position.y - (m_objectData == null ? 0 : ((BuildingData)m_objectData).m_baseHeight)) * (1.0f / 1024.0f), 0.0f);
			Vector3 objHeight = new Vector3(0.0f, (((BuildingData)m_objectData).m_position.y + m_generatedInfo.m_height) * (1.0f / 1024.0f), 0.0f);
			Vector3 startPos = new Vector3(corners[corners.Length - 1].x * (1.0f / 1024.0f), 0.0f, corners[corners.Length - 1].z * (1.0f / 1024.0f));

			for(int i = 0; i < corners.Length; i++)
			{
				Vector3 endPos = new Vector3(corners[i].x * (1.0f / 1024.0f), 0.0f, corners[i].z * (1.0f / 1024.0f));
				Gizmos.DrawLine(startPos + baseHeight, endPos + baseHeight);
				Gizmos.DrawLine(endPos + baseHeight, endPos + objHeight);
				Gizmos.DrawLine(startPos + objHeight, endPos + objHeight);
				startPos = endPos;
			}
		}

		if(m_generatedInfo.m_baseArea != null && m_generatedInfo.m_baseArea.Length > 0)
		{
			// Red: each ground edge from m_baseArea.
			Gizmos.color = Color.red;

			for(int i = 0; i < m_generatedInfo.m_baseArea.Length; i += 4)
			{
				Vector3 leftPoint = transform.TransformPoint(m_generatedInfo.m_baseArea[i] * (1.0f / 1024.0f), 0.0f, m_generatedInfo.m_baseArea[i + 1] * (1.0f / 1024.0f));
				Vector3 rightPoint = transform.TransformPoint(m_generatedInfo.m_baseArea[i + 2] * (1.0f / 1024.0f), 0.0f, m_generatedInfo.m_baseArea[i + 3] * (1.0f / 1024.0f));

				Gizmos.DrawLine(leftPoint, rightPoint);
			}
		}

		
		// draw the forward direction of the building..
		Gizmos.color = Color.green;
		Gizmos.DrawLine(transform.position, transform.TransformPoint(new Vector3(0.0f, 0.0f, 50.0f)));
	}
}
