// Stand-in for the engine's Camera: the projection math (screen <-> world) is real; rendering
// draws nothing (a render into a target texture only clears it to the background colour).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		/// <summary>Every camera made, oldest first (destroyed ones are dropped as they are met).</summary>
		private static readonly List<Camera> s_cameras = new List<Camera>();

		private float m_fieldOfView = 60f;
		private float m_nearClipPlane = 0.3f;
		private float m_farClipPlane = 1000f;
		private float m_aspect = -1f;
		private Color m_backgroundColor = new Color(0.192f, 0.302f, 0.475f, 0f);
		private CameraClearFlags m_clearFlags = CameraClearFlags.Skybox;
		private int m_cullingMask = -1;
		private bool m_hdr;
		private RenderingPath m_renderingPath = RenderingPath.UsePlayerSettings;
		private RenderTexture m_targetTexture;

		public Camera()
		{
			s_cameras.Add(this);
		}

		public float fieldOfView
		{
			get { return m_fieldOfView; }
			set { m_fieldOfView = value; }
		}

		public float fov
		{
			get { return m_fieldOfView; }
			set { m_fieldOfView = value; }
		}

		public float nearClipPlane
		{
			get { return m_nearClipPlane; }
			set { m_nearClipPlane = value; }
		}

		public float near
		{
			get { return m_nearClipPlane; }
			set { m_nearClipPlane = value; }
		}

		public float farClipPlane
		{
			get { return m_farClipPlane; }
			set { m_farClipPlane = value; }
		}

		public float far
		{
			get { return m_farClipPlane; }
			set { m_farClipPlane = value; }
		}

		/// <summary>Width over height of the view: the target's unless set.</summary>
		public float aspect
		{
			get { return m_aspect > 0f ? m_aspect : (float)pixelWidth / (float)Math.Max(1, pixelHeight); }
			set { m_aspect = value; }
		}

		public void ResetAspect()
		{
			m_aspect = -1f;
		}

		public int pixelWidth
		{
			get { return m_targetTexture != null ? m_targetTexture.width : Screen.width; }
		}

		public int pixelHeight
		{
			get { return m_targetTexture != null ? m_targetTexture.height : Screen.height; }
		}

		public Color backgroundColor
		{
			get { return m_backgroundColor; }
			set { m_backgroundColor = value; }
		}

		public CameraClearFlags clearFlags
		{
			get { return m_clearFlags; }
			set { m_clearFlags = value; }
		}

		public int cullingMask
		{
			get { return m_cullingMask; }
			set { m_cullingMask = value; }
		}

		public bool hdr
		{
			get { return m_hdr; }
			set { m_hdr = value; }
		}

		public RenderingPath renderingPath
		{
			get { return m_renderingPath; }
			set { m_renderingPath = value; }
		}

		public RenderTexture targetTexture
		{
			get { return m_targetTexture; }
			set { m_targetTexture = value; }
		}

		/// <summary>The first enabled camera tagged MainCamera.</summary>
		public static Camera main
		{
			get
			{
				s_cameras.RemoveAll(delegate(Camera c) { return c == null; });
				foreach (Camera c in s_cameras)
				{
					if ((object)c.gameObject != null && c.enabled && c.gameObject.activeInHierarchy && c.gameObject.tag == "MainCamera")
						return c;
				}
				return null;
			}
		}

		public static Camera mainCamera
		{
			get { return main; }
		}

		/// <summary>World to camera space; camera space looks down -z, as the engine's.</summary>
		public Matrix4x4 worldToCameraMatrix
		{
			get
			{
				Matrix4x4 world = Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one);
				return Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * world.inverse;
			}
		}

		public Matrix4x4 cameraToWorldMatrix
		{
			get { return worldToCameraMatrix.inverse; }
		}

		public Matrix4x4 projectionMatrix
		{
			get { return Matrix4x4.Perspective(m_fieldOfView, aspect, m_nearClipPlane, m_farClipPlane); }
		}

		/// <summary>Pixels (origin bottom-left) and, as z, the distance along the view direction.</summary>
		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = worldToCameraMatrix.MultiplyPoint3x4(position);
			Vector3 ndc = projectionMatrix.MultiplyPoint(v);
			if (v.z == 0f)
				ndc = Vector3.zero;
			return new Vector3((ndc.x + 1f) * 0.5f * pixelWidth, (ndc.y + 1f) * 0.5f * pixelHeight, -v.z);
		}

		/// <summary>The world point at the pixel, position.z units in front of the camera.</summary>
		public Vector3 ScreenToWorldPoint(Vector3 position)
		{
			float tanHalf = (float)Math.Tan(m_fieldOfView * Mathf.Deg2Rad * 0.5f);
			float nx = position.x / pixelWidth * 2f - 1f;
			float ny = position.y / pixelHeight * 2f - 1f;
			Vector3 v = new Vector3(nx * tanHalf * aspect * position.z, ny * tanHalf * position.z, -position.z);
			return cameraToWorldMatrix.MultiplyPoint3x4(v);
		}

		/// <summary>From the near plane through the pixel.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			Vector3 nearPoint = ScreenToWorldPoint(new Vector3(position.x, position.y, m_nearClipPlane));
			Vector3 farPoint = ScreenToWorldPoint(new Vector3(position.x, position.y, m_nearClipPlane + 1f));
			return new Ray(nearPoint, farPoint - nearPoint);
		}

		public void Render()
		{
			if (m_targetTexture == null)
				return;
			m_targetTexture.Create();
			if (m_clearFlags == CameraClearFlags.SolidColor)
				m_targetTexture.m_clearColor = m_backgroundColor;
		}

		public void RenderWithShader(Shader shader, string replacementTag)
		{
			Render();
		}
	}
}
