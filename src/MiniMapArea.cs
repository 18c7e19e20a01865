/*
 * Draws the main camera's view frustum over a minimap texture and lets the pointer steer the
 * camera. LateUpdate rebuilds the frustum mesh whenever the camera's field of view or aspect
 * changes. It then maps the camera's world position into minimap units by multiplying by
 * m_scale/8192, and pushes position, rotation and map parameters into a private copy of the
 * frustum material. OnHover, OnPress and OnRaycastCollider only record pointer state. LateUpdate
 * reads that state to place the cursor and, while the pointer is pressed, to move the camera
 * controller.
 */
using System;

using UnityEngine;

public class MiniMapArea : MonoBehaviour
{
	public float m_scale = 256;
	public MeshRenderer m_frustum;
	public UITexture m_texture;
	public UISprite m_cursor;
	public UIPanel m_overlay;
	
	[NonSerialized] private GameState m_gameState;
	[NonSerialized] private Camera m_camera;
	[NonSerialized] private CameraController m_cameraController;
	
	private bool m_hovering = false;
	private Vector3 m_lastRaycastPos;
	/// <summary>
	/// Starting at -1, a value a real camera does not report, makes the first LateUpdate build the
	/// mesh.
	/// </summary>
	private float m_currentAspect = -1;
	private float m_currentFov = -1;
	private bool m_mouseDown = false;
	private Mesh m_mesh;
	private Material m_material;
	
	void Awake()
	{
		m_gameState = GameObject.FindGameObjectWithTag("GameState").GetComponent<GameState>();
		m_camera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
		m_cameraController = m_camera.GetComponent<CameraController>();
		// The material is copied so that the per-frame SetMatrix, SetTexture and SetFloat calls
		// change only this renderer and not other users of the shared asset. OnDestroy destroys
		// the copy.
		m_material = (Material)Instantiate(m_frustum.sharedMaterial);
		m_frustum.sharedMaterial = m_material;
	}
	
	void OnDestroy()
	{
		if (m_mesh != null) {
			Destroy(m_mesh);
			m_mesh = null;
		}
		if (m_material != null) {
			Destroy(m_material);
			m_material = null;
		}
	}
	
	void LateUpdate()
	{
		if (m_gameState == null || m_camera == null || m_texture == null) return;
		
		// Check camera aspect and fov for changes
		if (m_camera.fov != m_currentFov || m_camera.aspect != m_currentAspect) {
			m_currentFov = m_camera.fov;
			m_currentAspect = m_camera.aspect;
			GenerateMesh(m_currentFov, m_currentAspect);
		}
		
		// Calculate cameras pos in special minimap coordinates
		Vector3 pos = m_camera.transform.position;
		
		if (m_hovering) {
			m_cursor.transform.localPosition = m_lastRaycastPos;
			if (m_mouseDown) {
				// This is the inverse of the minimap mapping below: local x and y become world x
				// and z at ground height. With m_scale 256, a hit at local (64, 32) moves the
				// camera to (2048, 0, 1024).
				m_cameraController.position =
					new Vector3(m_lastRaycastPos.x*8192/m_scale, 0, m_lastRaycastPos.y*8192/m_scale);
				m_mouseDown = true;
			}
		}
		
		// Calculate rotation
		Quaternion rot = m_camera.transform.rotation;
		
		// Recalculate coordinates to minimap coordinates
		float scale = m_scale / 8192;
		// World z becomes minimap y, and height becomes negative depth. With m_scale 256, world
		// (4096, 100, 2048) maps to (128, 64, -3.125).
		pos = new Vector3(pos.x*scale, pos.z*scale, -pos.y*scale);
		// Prepends a -90 degree turn about the x axis so the camera's orientation lines up with
		// the minimap plane produced by the swizzle above.
		rot = new Quaternion(-0.7071f, 0.0f, 0.0f, 0.7071f) * rot;
		
		// Update coordinates
		m_frustum.transform.localPosition = m_texture.transform.localPosition + pos;
		m_frustum.transform.localRotation = rot;
		
		m_material.SetMatrix("_Matrix", Matrix4x4.TRS(pos, m_frustum.transform.localRotation, Vector3.one));
		m_material.SetTexture("_MapTex", m_texture.mainTexture);
		m_material.SetFloat("_ScaleFactor", m_scale);
	}
	
	void OnRaycastCollider(Vector3 position)
	{
		// Stores the hit in this object's local space, the same units LateUpdate uses for the
		// cursor position and the camera move.
		m_lastRaycastPos = transform.worldToLocalMatrix.MultiplyPoint(position);
	}
	
	void OnHover(bool hovering)
	{
		m_hovering = hovering;
		m_cursor.enabled = hovering;
	}
	
	void OnPress(bool isPressed)
	{
		m_mouseDown = isPressed;
	}
	
	private void GenerateMesh(float fov, float aspect)
	{
		MeshFilter meshFilter = m_frustum.GetComponent<MeshFilter>();
		// Reuses the mesh already on the filter when there is one, so each regeneration rewrites
		// it in place instead of allocating a new mesh.
		m_mesh = meshFilter.sharedMesh;
		if (m_mesh==null) {
			m_mesh = new Mesh();
			meshFilter.sharedMesh = m_mesh;
		}
		
		// Create arrays for a triangled mesh
		Vector3[] vertices = new Vector3[13];
		Vector2[] uv = new Vector2[13];
		int[] triangles = new int[12];
		
				// Compute frustum
		float h1 = Mathf.Tan(fov * 0.00872664625997f) * (m_scale*0.8f);
		float w1 = h1 * aspect;
		
		// Face
		vertices[0]=new Vector3(0,0,0);uv[0]=new Vector2(0.5f,0f);
		vertices[1]=new Vector3(-w1,h1,m_scale*0.8f);uv[1]=new Vector2(0f,1f);
		vertices[2]=new Vector3(w1,h1,m_scale*0.8f);uv[2]=new Vector2(1f,1f);
		// Bottom
		vertices[3]=new Vector3(0,0,0);uv[3]=new Vector2(0.5f,0f);
		vertices[4]=new Vector3(w1,-h1,m_scale*0.8f);uv[4]=new Vector2(0f,1f);
		vertices[5]=new Vector3(-w1,-h1,m_scale*0.8f);uv[5]=new Vector2(1f,1f);
		// Right
		vertices[6]=new Vector3(0,0,0);uv[6]=new Vector2(0.5f,0f);
		vertices[7]=new Vector3(w1,h1,m_scale*0.8f);uv[7]=new Vector2(0f,1f);
		vertices[8]=new Vector3(w1,-h1,m_scale*0.8f);uv[8]=new Vector2(1f,1f);
		// Left
		vertices[9]=new Vector3(0,0,0);uv[9]=new Vector2(0.5f,0f);
		vertices[10]=new Vector3(-w1,-h1,m_scale*0.8f);uv[10]=new Vector2(0f,1f);
		vertices[11]=new Vector3(-w1,h1,m_scale*0.8f);uv[11]=new Vector2(1f,1f);
		// Back
		vertices[12]=new Vector3(0,0,-m_scale*0.8f);uv[12]=new Vector2(0f,0f);
		
		// Twelve indices form four triangles, each one a side of the pyramid running from the apex
		// at the origin to one edge of the far rectangle.
		for (int i = 0 ; i < 12 ; i++) triangles[i] = i;
		
		// Update mesh
		m_mesh.Clear();
		m_mesh.vertices = vertices;
		m_mesh.uv = uv;
		m_mesh.triangles = triangles;
		m_mesh.RecalculateNormals();
	}
}
