/*
 * Builds one combined low-detail mesh for a batch of buildings, plus a separate mesh of base
 * walls, both in local space. GenerateMesh merges each prefab's m_lod2Mesh and writes per-building
 * colors into a small texture, and the second UV set points each building at its own column.
 * UpdateBuilding later rewrites one column, and UpdateColors must follow to upload the pixels.
 * UpdateBase builds wall quads from each prefab's base outline on a sibling object it creates from
 * a prefab. The meshes, material and texture created here are destroyed in OnDestroy.
 */
using System;
using UnityEngine;
public class BuildingLOD : MonoBehaviour
{
	/// <summary>
	/// GenerateMesh uses at most the first 2048 of these; UpdateBase uses all of them up to its
	/// vertex limit.
	/// </summary>
	[NonSerialized]
	public BuildingData[] m_buildings;

	[NonSerialized]
	public bool m_meshModified;

	[NonSerialized]
	public bool m_baseModified;

	[NonSerialized]
	public bool m_colorsModified;

	/// <summary>
	/// Scratch arrays for GenerateMesh, set to null after upload, so each call allocates fresh
	/// ones.
	/// </summary>
	[NonSerialized]
	private Vector3[] m_vertices;

	[NonSerialized]
	private Vector3[] m_normals;

	[NonSerialized]
	private Vector2[] m_uvs;

	[NonSerialized]
	private Vector2[] m_uvs1;

	[NonSerialized]
	private int[] m_triangles;

	/// <summary>
	/// Scratch arrays for UpdateBase, released the same way after upload.
	/// </summary>
	[NonSerialized]
	private Vector3[] m_bVertices;

	[NonSerialized]
	private Vector3[] m_bNormals;

	[NonSerialized]
	private Vector2[] m_bUvs;

	[NonSerialized]
	private Color[] m_bColors;

	[NonSerialized]
	private int[] m_bTriangles;

	/// <summary>
	/// Holds the base wall mesh; created on the first UpdateBase call that has any walls.
	/// </summary>
	[NonSerialized]
	public GameObject m_baseObject;

	/// <summary>
	/// Meshes created here, kept so OnDestroy or a later replacement can destroy them.
	/// </summary>
	[NonSerialized]
	private Mesh m_mesh;

	[NonSerialized]
	private Mesh m_bMesh;

	[NonSerialized]
	private Material m_material;

	/// <summary>
	/// Columns are buildings; rows 0 to 5 hold their colors, and rows 6 and 7 are not written here.
	/// </summary>
	[NonSerialized]
	private Texture2D m_colorTexture;

	private void OnDestroy()
	{
		this.m_buildings = null;
		this.m_vertices = null;
		this.m_normals = null;
		this.m_uvs = null;
		this.m_uvs1 = null;
		this.m_triangles = null;
		this.m_bVertices = null;
		this.m_bNormals = null;
		this.m_bUvs = null;
		this.m_bColors = null;
		this.m_bTriangles = null;
		if ((UnityEngine.Object)this.m_mesh != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(this.m_mesh);
			this.m_mesh = null;
		}
		if ((UnityEngine.Object)this.m_bMesh != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(this.m_bMesh);
			this.m_bMesh = null;
		}
		if ((UnityEngine.Object)this.m_material != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(this.m_material);
			this.m_material = null;
		}
		if ((UnityEngine.Object)this.m_colorTexture != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(this.m_colorTexture);
			this.m_colorTexture = null;
		}
	}

	/// <summary>
	/// Two passes: the first counts vertices and indices, the second fills arrays of exactly that
	/// size, so both must skip and stop on the same conditions.
	/// </summary>
	public void GenerateMesh()
	{
		MeshFilter meshFilter = base.GetComponent<MeshFilter>();
		Transform lodTransform = base.GetComponent<Transform>();
		// With no buildings the existing mesh is emptied, and the texture and material are left as
		// they are.
		if (this.m_buildings == null || this.m_buildings.Length == 0)
		{
			if ((UnityEngine.Object)meshFilter.sharedMesh != (UnityEngine.Object)null)
			{
				meshFilter.sharedMesh.Clear();
			}
			return;
		}
		Mesh mesh = meshFilter.sharedMesh;
		// A mesh is made only when the filter has none, and an older one made here is destroyed so
		// it does not leak.
		if ((UnityEngine.Object)mesh == (UnityEngine.Object)null)
		{
			mesh = new Mesh();
			if ((UnityEngine.Object)this.m_mesh != (UnityEngine.Object)null)
			{
				UnityEngine.Object.Destroy(this.m_mesh);
			}
			this.m_mesh = mesh;
			meshFilter.sharedMesh = mesh;
		}
		// Width is the smallest power of two at least the building count, between 32 and 2048: 300
		// buildings give 512, so each building gets a column.
		int buildingCount = Mathf.Min(2048, this.m_buildings.Length);
		int textureWidth = 32;
		if (buildingCount > 1024)
		{
			textureWidth = 2048;
		}
		else if (buildingCount > 512)
		{
			textureWidth = 1024;
		}
		else if (buildingCount > 256)
		{
			textureWidth = 512;
		}
		else if (buildingCount > 128)
		{
			textureWidth = 256;
		}
		else if (buildingCount > 64)
		{
			textureWidth = 128;
		}
		else if (buildingCount > 32)
		{
			textureWidth = 64;
		}
		if ((UnityEngine.Object)this.m_colorTexture == (UnityEngine.Object)null)
		{
			this.m_colorTexture = new Texture2D(textureWidth, 8, TextureFormat.ARGB32, false, false);
		}
		else if (this.m_colorTexture.width != textureWidth)
		{
			this.m_colorTexture.Resize(textureWidth, 8);
		}
		// Copied once from the renderer's shared material, so setting this component's color
		// texture does not affect other renderers using the original; the three atlas textures are
		// set only here.
		if ((UnityEngine.Object)this.m_material == (UnityEngine.Object)null)
		{
			this.m_material = (UnityEngine.Object.Instantiate(base.renderer.sharedMaterial) as Material);
			base.renderer.sharedMaterial = this.m_material;
			this.m_material.SetTexture("_MainTex", LodManager.m_lod2Diffuse);
			this.m_material.SetTexture("_ColorMask", LodManager.m_lod2Colormask);
			this.m_material.SetTexture("_SpecularMap", LodManager.m_lod2Specular);
		}
		this.m_material.SetTexture("_MaskedColors", this.m_colorTexture);
		int vertexCount = 0;
		int indexCount = 0;
		// Buildings without a LOD mesh are skipped, and the loop stops before the total would pass
		// 65000 vertices, dropping all later buildings.
		for (int i = 0; i < buildingCount; i++)
		{
			Mesh lod2Mesh = this.m_buildings[i].m_prefabObject.m_lod2Mesh;
			if (!((UnityEngine.Object)lod2Mesh == (UnityEngine.Object)null))
			{
				if (vertexCount + lod2Mesh.vertexCount > 65000)
				{
					break;
				}
				vertexCount += lod2Mesh.vertexCount;
				indexCount += lod2Mesh.triangles.Length;
			}
		}
		if (this.m_vertices == null || this.m_vertices.Length != vertexCount)
		{
			this.m_vertices = new Vector3[vertexCount];
			this.m_normals = new Vector3[vertexCount];
			this.m_uvs = new Vector2[vertexCount];
			this.m_uvs1 = new Vector2[vertexCount];
		}
		if (this.m_triangles == null || this.m_triangles.Length != indexCount)
		{
			this.m_triangles = new int[indexCount];
		}
		vertexCount = 0;
		indexCount = 0;
		for (int j = 0; j < buildingCount; j++)
		{
			BuildingObject prefabObject = this.m_buildings[j].m_prefabObject;
			Mesh lod2Mesh = prefabObject.m_lod2Mesh;
			if (!((UnityEngine.Object)lod2Mesh == (UnityEngine.Object)null))
			{
				if (vertexCount + lod2Mesh.vertexCount > 65000)
				{
					break;
				}
				Vector3[] vertices = lod2Mesh.vertices;
				Vector3[] normals = lod2Mesh.normals;
				Vector2[] uv = lod2Mesh.uv;
				int[] triangles = lod2Mesh.triangles;
				int meshVertexCount = vertices.Length;
				int meshIndexCount = triangles.Length;
				// Points at the center of column j in row 0: for j = 2 and width 32 this is
				// (2.5/32, 0.0625), 0.0625 being the middle of the first of 8 rows; the column
				// follows j, so skipped buildings leave their columns unused.
				Vector2 colorUv = new Vector2(((float)j + 0.5f) / (float)textureWidth, 0.0625f);
				Matrix4x4 matrix;
				matrix = new Matrix4x4();
				// The angle counts 1/65536 of a full turn, so 16384 gives 90 degrees; the
				// following multiply brings the world placement into this object's local space.
				matrix.SetTRS((Vector3)this.m_buildings[j].m_position, Quaternion.AngleAxis((float)this.m_buildings[j].m_angle * 360f * 1.52587891E-05f, Vector3.up), Vector3.one);
				matrix = lodTransform.worldToLocalMatrix * matrix;
				float xMin = prefabObject.m_lod2AtlasRect.xMin;
				float yMin = prefabObject.m_lod2AtlasRect.yMin;
				float width = prefabObject.m_lod2AtlasRect.width;
				float height = prefabObject.m_lod2AtlasRect.height;
				// Source UVs in 0..1 are remapped into the prefab's atlas rectangle: u 0.5 with
				// xMin 0.25 and width 0.5 becomes 0.5.
				for (int k = 0; k < meshVertexCount; k++)
				{
					this.m_vertices[vertexCount + k] = matrix.MultiplyPoint(vertices[k]);
					this.m_normals[vertexCount + k] = matrix.MultiplyVector(normals[k]);
					this.m_uvs[vertexCount + k] = new Vector2(xMin + uv[k].x * width, yMin + uv[k].y * height);
					this.m_uvs1[vertexCount + k] = colorUv;
				}
				for (int l = 0; l < meshIndexCount; l++)
				{
					// Offsetting by the vertices already written makes each building's triangles
					// index its own block.
					this.m_triangles[indexCount + l] = triangles[l] + vertexCount;
				}
				// If bit 24 of the state mask is clear the state becomes 0 and all three window
				// colors are palette entry 0 scaled by 0. Otherwise each of the three low bytes
				// gives a palette index in its low nibble and a scale in sixteenths in its high
				// nibble, so byte 0xA3 means entry 3 times 10/16.
				int windowState = (((this.m_buildings[j].m_stateMask >> 24) & 1) != 1) ? 0 : this.m_buildings[j].m_stateMask;
				Color windowColor1 = BuildingData.m_windowColors[windowState & 0xF] * ((float)((windowState >> 4) & 0xF) * 0.0625f);
				Color windowColor2 = BuildingData.m_windowColors[(windowState >> 8) & 0xF] * ((float)((windowState >> 12) & 0xF) * 0.0625f);
				Color windowColor3 = BuildingData.m_windowColors[(windowState >> 16) & 0xF] * ((float)((windowState >> 20) & 0xF) * 0.0625f);
				// The overlay color is used when its alpha is above 0.01, otherwise the dataview
				// color.
				Color overlayColor = (this.m_buildings[j].m_overlayColor.a <= 0.01f) ? (Color)this.m_buildings[j].m_dataviewColor : this.m_buildings[j].m_overlayColor;
				// Base colors are scaled by a quarter of the prefab brightness, so brightness 4
				// leaves them unchanged; SetPixel edits only the CPU copy until UpdateColors
				// applies it.
				this.m_colorTexture.SetPixel(j, 0, FixedMath.ConvertColor(this.m_buildings[j].m_color1) * (prefabObject.m_colorBrightness * 0.25f));
				this.m_colorTexture.SetPixel(j, 1, FixedMath.ConvertColor(this.m_buildings[j].m_color2) * (prefabObject.m_colorBrightness * 0.25f));
				this.m_colorTexture.SetPixel(j, 2, overlayColor);
				this.m_colorTexture.SetPixel(j, 3, windowColor1);
				this.m_colorTexture.SetPixel(j, 4, windowColor2);
				this.m_colorTexture.SetPixel(j, 5, windowColor3);
				vertexCount += meshVertexCount;
				indexCount += meshIndexCount;
			}
		}
		// Clearing first keeps the new vertex array from being checked against the old triangle
		// indices.
		mesh.Clear();
		mesh.vertices = this.m_vertices;
		mesh.normals = this.m_normals;
		mesh.uv = this.m_uvs;
		mesh.uv1 = this.m_uvs1;
		mesh.triangles = this.m_triangles;
		this.m_vertices = null;
		this.m_normals = null;
		this.m_uvs = null;
		this.m_uvs1 = null;
		this.m_triangles = null;
	}

	/// <summary>
	/// Rewrites one building's six pixels at column m_lod2BuildingIndex with the formulas
	/// GenerateMesh uses; it does nothing before the texture exists or when the index is past its
	/// width, and the change shows only after UpdateColors.
	/// </summary>
	public void UpdateBuilding(BuildingData building)
	{
		if (!((UnityEngine.Object)this.m_colorTexture == (UnityEngine.Object)null) && building.m_lod2BuildingIndex < this.m_colorTexture.width)
		{
			BuildingObject prefabObject = building.m_prefabObject;
			int windowState = (((building.m_stateMask >> 24) & 1) != 1) ? 0 : building.m_stateMask;
			Color windowColor1 = BuildingData.m_windowColors[windowState & 0xF] * ((float)((windowState >> 4) & 0xF) * 0.0625f);
			Color windowColor2 = BuildingData.m_windowColors[(windowState >> 8) & 0xF] * ((float)((windowState >> 12) & 0xF) * 0.0625f);
			Color windowColor3 = BuildingData.m_windowColors[(windowState >> 16) & 0xF] * ((float)((windowState >> 20) & 0xF) * 0.0625f);
			Color overlayColor = (building.m_overlayColor.a <= 0.01f) ? (Color)building.m_dataviewColor : building.m_overlayColor;
			int lod2BuildingIndex = building.m_lod2BuildingIndex;
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 0, FixedMath.ConvertColor(building.m_color1) * (prefabObject.m_colorBrightness * 0.25f));
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 1, FixedMath.ConvertColor(building.m_color2) * (prefabObject.m_colorBrightness * 0.25f));
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 2, overlayColor);
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 3, windowColor1);
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 4, windowColor2);
			this.m_colorTexture.SetPixel(lod2BuildingIndex, 5, windowColor3);
		}
	}

	/// <summary>
	/// Builds vertical walls under buildings whose m_lastBaseHeight is nonzero, with the same
	/// count-then-fill passes and 65000-vertex stop as GenerateMesh.
	/// </summary>
	public void UpdateBase(GameObject basePrefab)
	{
		int buildingCount = 0;
		int vertexCount = 0;
		int indexCount = 0;
		if (this.m_buildings != null)
		{
			buildingCount = this.m_buildings.Length;
			for (int i = 0; i < buildingCount; i++)
			{
				if (this.m_buildings[i].m_lastBaseHeight != 0)
				{
					int[] baseArea = this.m_buildings[i].m_prefabObject.m_generatedInfo.m_baseArea;
					if (vertexCount + baseArea.Length > 65000)
					{
						break;
					}
					vertexCount += baseArea.Length;
					// The outline holds four ints per edge (start x, z, end x, z); each edge
					// becomes four vertices and six indices, so 8 ints give 8 vertices and 12
					// indices.
					indexCount += baseArea.Length * 6 >> 2;
				}
			}
		}
		// With no walls the base mesh is emptied but the base object is kept.
		if (vertexCount == 0)
		{
			if (!((UnityEngine.Object)this.m_baseObject == (UnityEngine.Object)null))
			{
				MeshFilter meshFilter = this.m_baseObject.GetComponent<MeshFilter>();
				if ((UnityEngine.Object)meshFilter.sharedMesh != (UnityEngine.Object)null)
				{
					meshFilter.sharedMesh.Clear();
				}
			}
		}
		else
		{
			if ((UnityEngine.Object)this.m_baseObject == (UnityEngine.Object)null)
			{
				// Placed under the same parent at the same local position, and active only if this
				// object was inactive at creation.
				this.m_baseObject = (UnityEngine.Object.Instantiate(basePrefab) as GameObject);
				this.m_baseObject.transform.parent = base.gameObject.transform.parent;
				this.m_baseObject.transform.localPosition = base.gameObject.transform.localPosition;
				this.m_baseObject.active = !base.gameObject.active;
			}
			MeshFilter meshFilter = this.m_baseObject.GetComponent<MeshFilter>();
			Transform baseTransform = this.m_baseObject.GetComponent<Transform>();
			Mesh mesh = meshFilter.sharedMesh;
			if ((UnityEngine.Object)mesh == (UnityEngine.Object)null)
			{
				mesh = new Mesh();
				if ((UnityEngine.Object)this.m_bMesh != (UnityEngine.Object)null)
				{
					UnityEngine.Object.Destroy(this.m_bMesh);
				}
				this.m_bMesh = mesh;
				meshFilter.sharedMesh = mesh;
			}
			if (this.m_bVertices == null || this.m_bVertices.Length != vertexCount)
			{
				this.m_bVertices = new Vector3[vertexCount];
				this.m_bNormals = new Vector3[vertexCount];
				this.m_bUvs = new Vector2[vertexCount];
				this.m_bColors = new Color[vertexCount];
			}
			if (this.m_bTriangles == null || this.m_bTriangles.Length != indexCount)
			{
				this.m_bTriangles = new int[indexCount];
			}
			int vertexIndex = 0;
			int triangleIndex = 0;
			for (int j = 0; j < buildingCount; j++)
			{
				int lastBaseHeight = this.m_buildings[j].m_lastBaseHeight;
				if (lastBaseHeight != 0)
				{
					int[] baseArea = this.m_buildings[j].m_prefabObject.m_generatedInfo.m_baseArea;
					if (vertexIndex + baseArea.Length > 65000)
					{
						break;
					}
					// Walls hang below the outline by the base height, and V drops by height/12,
					// so the texture repeats every 12 units vertically as U does along the
					// outline.
					Vector3 heightOffset = new Vector3(0f, 0f - FixedMath.FixedToFloat(lastBaseHeight), 0f);
					float u = 0f;
					float bottomV = 1f - FixedMath.FixedToFloat(lastBaseHeight) * 0.08333334f;
					Color color = FixedMath.ConvertColor(this.m_buildings[j].m_color1);
					Matrix4x4 matrix;
					matrix = new Matrix4x4();
					matrix.SetTRS((Vector3)this.m_buildings[j].m_position, Quaternion.AngleAxis((float)this.m_buildings[j].m_angle * 360f * 1.52587891E-05f, Vector3.up), Vector3.one);
					matrix = baseTransform.worldToLocalMatrix * matrix;
					for (int k = 0; k < baseArea.Length; k += 4)
					{
						Vector3 start = new Vector3(FixedMath.FixedToFloat(baseArea[k]), 0f, FixedMath.FixedToFloat(baseArea[k + 1]));
						Vector3 end = new Vector3(FixedMath.FixedToFloat(baseArea[k + 2]), 0f, FixedMath.FixedToFloat(baseArea[k + 3]));
						// The edge direction turned 90 degrees in the XZ plane: an edge from (0,0)
						// to (1,0) gives normal (0,0,1).
						Vector3 normal = matrix.MultiplyVector(Vector3.Normalize(new Vector3(start.z - end.z, 0f, end.x - start.x)));
						this.m_bVertices[vertexIndex] = matrix.MultiplyPoint(start);
						this.m_bNormals[vertexIndex] = normal;
						this.m_bUvs[vertexIndex] = new Vector2(u, 1f);
						this.m_bColors[vertexIndex] = color;
						this.m_bVertices[vertexIndex + 1] = matrix.MultiplyPoint(start + heightOffset);
						this.m_bNormals[vertexIndex + 1] = normal;
						this.m_bUvs[vertexIndex + 1] = new Vector2(u, bottomV);
						this.m_bColors[vertexIndex + 1] = color;
						u += Vector3.Distance(start, end) * 0.08333334f;
						this.m_bVertices[vertexIndex + 2] = matrix.MultiplyPoint(end);
						this.m_bNormals[vertexIndex + 2] = normal;
						this.m_bUvs[vertexIndex + 2] = new Vector2(u, 1f);
						this.m_bColors[vertexIndex + 2] = color;
						this.m_bVertices[vertexIndex + 3] = matrix.MultiplyPoint(end + heightOffset);
						this.m_bNormals[vertexIndex + 3] = normal;
						this.m_bUvs[vertexIndex + 3] = new Vector2(u, bottomV);
						this.m_bColors[vertexIndex + 3] = color;
						// Two triangles per edge: top start, bottom start, top end, then top end,
						// bottom start, bottom end.
						this.m_bTriangles[triangleIndex++] = vertexIndex;
						this.m_bTriangles[triangleIndex++] = vertexIndex + 1;
						this.m_bTriangles[triangleIndex++] = vertexIndex + 2;
						this.m_bTriangles[triangleIndex++] = vertexIndex + 2;
						this.m_bTriangles[triangleIndex++] = vertexIndex + 1;
						this.m_bTriangles[triangleIndex++] = vertexIndex + 3;
						vertexIndex += 4;
					}
				}
			}
			mesh.Clear();
			mesh.vertices = this.m_bVertices;
			mesh.normals = this.m_bNormals;
			mesh.uv = this.m_bUvs;
			mesh.colors = this.m_bColors;
			mesh.triangles = this.m_bTriangles;
			this.m_bVertices = null;
			this.m_bNormals = null;
			this.m_bUvs = null;
			this.m_bColors = null;
			this.m_bTriangles = null;
		}
	}

	/// <summary>
	/// Uploads pixels written by GenerateMesh or UpdateBuilding; does nothing before GenerateMesh
	/// has created the texture.
	/// </summary>
	public void UpdateColors()
	{
		if (!((UnityEngine.Object)this.m_colorTexture == (UnityEngine.Object)null))
		{
			this.m_colorTexture.Apply();
		}
	}
}
