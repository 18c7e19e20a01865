/*
 * Builds the minimap image from a 1024×1024 grid of packed cell colours plus terrain height, and
 * drives the zone overlay texture on the main camera's ZoneEffect. UpdateQuad and UpdatePoint
 * write colours into the grid. Each Tick renders one strip into a work buffer, and after 64 strips
 * BufferReady swaps it with the ready buffer. Readers get that buffer from BeginReadIfAvailable
 * while m_dataLock is held, and must then call EndRead.
 */
using UnityEngine;
using System;
using System.Threading;

[RequireComponent(typeof(GameState))]
public class MinimapRenderer : MonoBehaviour
{
	private GameState m_gameState;
	
	/// <summary>
	/// The pixel buffers are static, so all instances share them and they outlive any one instance.
	/// The 256 pair serves the small image and the 512 pair the large one.
	/// </summary>
	private static Color32[] m_readyBuffer;
	private static Color32[] m_workBuffer;
	private static Color32[] m_readyBuffer2;
	private static Color32[] m_workBuffer2;
	/// <summary>
	/// Holds one uint per grid cell, indexed z * 1024 + x. Layer 0 is in the low 16 bits and layer
	/// 1 in the high 16. Each layer is a set flag in bit 15 followed by 5-bit red, green and blue.
	/// </summary>
	private static uint[] m_mapData;
	
	private object m_dataLock;
	private object m_tickLock;
	private bool m_dataAvailable;
	private int m_position;
	private int m_zoom;
	private bool m_forceUpdate;
	
	[NonSerialized]
	public Texture2D m_zoneTexture;
	[NonSerialized]
	public ZoneEffect m_zoneEffect;
	[NonSerialized]
	public Color32[] m_zoneBuffer;
	[NonSerialized]
	public bool m_zonesUpdated;
	[NonSerialized]
	public bool m_forceShowZones;
	[NonSerialized]
	public bool m_showZones;
	[NonSerialized]
	public bool m_requireLarge;
	[NonSerialized] // not save safe
	public bool m_linesUpdated;
	
	private void Awake()
	{
		m_gameState = gameObject.GetComponent<GameState>();
		
		m_dataLock = new object();
		m_tickLock = new object();
		
		if(m_readyBuffer == null)
			m_readyBuffer = new Color32[256 * 256];
		if(m_workBuffer == null)
			m_workBuffer = new Color32[256 * 256];
		if(m_readyBuffer2 == null)
			m_readyBuffer2 = new Color32[512 * 512];
		if(m_workBuffer2 == null)
			m_workBuffer2 = new Color32[512 * 512];
		if(m_mapData == null)
			m_mapData = new uint[1024 * 1024];
		else
			for(int n = m_mapData.Length, i = 0; i < n; i++)
				m_mapData[i] = 0;
		
		if(m_zoneTexture == null)
			InitZones(null);
	}
	
	private void OnDestroy()
	{
		m_zoneTexture = null;
		m_zoneEffect = null;
		m_zoneBuffer = null;
	}
	
	public void ClearAll()
	{
		if(m_mapData != null)
			for(int n = m_mapData.Length, i = 0; i < n; i++)
				m_mapData[i] = 0;
	}
	
	/// <summary>
	/// The camera lookup and texture creation happen only on the first call. Later calls just
	/// replace the buffer, which is kept by reference and must hold 256 * 256 colours for
	/// SetPixels32.
	/// </summary>
	public void InitZones(Color32[] buffer)
	{
		if(m_zoneEffect == null)
		{
			m_zoneEffect = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<ZoneEffect>();
			m_zoneTexture = new Texture2D(256, 256, TextureFormat.RGBA32, false);
			m_zoneTexture.filterMode = FilterMode.Bilinear;
			m_zoneTexture.wrapMode = TextureWrapMode.Clamp;
		}
		m_zoneBuffer = buffer;
		UpdateZones();
		
		m_zoneEffect.texture = m_zoneTexture;
	}
	
	public void UpdateZones()
	{
		if(m_zoneBuffer != null)
			m_zoneTexture.SetPixels32(m_zoneBuffer);
		else
			for(int z = 0; z < 256; z++)
				for(int x = 0; x < 256; x++)
					m_zoneTexture.SetPixel(x, z, new Color(0.0f, 0.0f, 0.0f, 1.0f));
		
		m_zoneTexture.Apply();
	}
	
	private void Update()
	{
		if(m_zonesUpdated)
		{
			m_zonesUpdated = false;
			UpdateZones();
		}
		
		bool enable = m_forceShowZones || m_showZones;
		if(enable != m_zoneEffect.enabled)
		{
			m_zoneEffect.enabled = enable;
			if(enable)
				UpdateZones();
		}
	}
	
	/// <summary>
	/// Going back to strip 0 and clearing m_dataAvailable discards a half-built image, for example
	/// after m_requireLarge changes, so strips of two sizes never mix. m_forceUpdate makes the next
	/// read render a whole image at once.
	/// </summary>
	public void ForceUpdate()
	{
		while(!Monitor.TryEnter(m_tickLock, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			m_position = 0;
			m_forceUpdate = true;
			m_dataAvailable = false;
		}
		finally
		{
			Monitor.Exit(m_tickLock);
		}
	}
	
	/// <summary>
	/// Returns null without taking the lock when nothing is ready and no update is forced.
	/// Otherwise it returns with m_dataLock still held, and the caller must release it through
	/// EndRead.
	/// </summary>
	public Color32[] BeginReadIfAvailable(bool forceUpdate)
	{
		forceUpdate = forceUpdate || m_forceUpdate;
		m_forceUpdate = false;
		
		if(m_dataAvailable || forceUpdate)
		{
			while(!Monitor.TryEnter(m_dataLock, GameState.SYNCHRONIZE_TIMEOUT));
			
			// A forced read with nothing ready renders the remaining strips synchronously. Tick
			// and BufferReady take the same locks again, which Monitor allows for the thread that
			// already holds them.
			if(forceUpdate && !m_dataAvailable)
			{
				while(!Monitor.TryEnter(m_tickLock, GameState.SYNCHRONIZE_TIMEOUT));
				try
				{
					while(!m_dataAvailable)
						Tick();
				}
				finally
				{
					Monitor.Exit(m_tickLock);
				}
			}
			
			m_dataAvailable = false;
			return m_requireLarge ? m_readyBuffer2 : m_readyBuffer;
		}
		return null;
	}
	
	/// <summary>
	/// Temporarily picks the buffer matching the request (512 and up uses the large one), reads it,
	/// then restores the previous choice. Each switch calls ForceUpdate so the image is rebuilt at
	/// the right size. SetPixels32 needs size * size to equal the buffer length, so only 256 and
	/// 512 fit.
	/// </summary>
	public byte[] RenderPNG(int size)
	{
		Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
		
		bool origSize = m_requireLarge;
		if(m_requireLarge != (size >= 512))
		{
			m_requireLarge = (size >= 512);
			ForceUpdate();
		}
		
		Color32[] buffer = BeginReadIfAvailable(true);
		if(buffer != null)
			try
			{
				texture.SetPixels32(buffer);
			}
			finally
			{
				m_gameState.m_minimapRenderer.EndRead();
			}
		
		if(m_requireLarge != origSize)
		{
			m_requireLarge = origSize;
			ForceUpdate();
		}
		
		byte[] data = texture.EncodeToPNG();
		UnityEngine.Object.Destroy(texture);
		return data;
	}
	
	public void EndRead()
	{
		Monitor.Exit(m_dataLock);
	}
	
	private void BufferReady()
	{
		while(!Monitor.TryEnter(m_dataLock, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			if(m_requireLarge)
			{
				Color32[] tmp = m_readyBuffer2;
				m_readyBuffer2 = m_workBuffer2;
				m_workBuffer2 = tmp;
			}
			else
			{
				Color32[] tmp = m_readyBuffer;
				m_readyBuffer = m_workBuffer;
				m_workBuffer = tmp;
			}
			
			m_dataAvailable = true;
		}
		finally
		{
			Monitor.Exit(m_dataLock);
		}
	}
	
	public void UpdateQuad(int layer, Color32 color, FixedVector2D a, FixedVector2D b, FixedVector2D c, FixedVector2D d)
	{
		// mask keeps the other layer's half: 0xFFFF0000 for layer 0, 0x0000FFFF for layer 1. value
		// packs the top five bits of each channel behind the 0x8000 flag, so pure red becomes
		// 0xFC00. A transparent colour clears the layer instead.
		uint mask = (uint)0xFFFF0000 >> (layer * 16);
		uint value = ((uint)0x8000 | ((uint)color.r << 7 & (uint)0x7C00) | ((uint)color.g << 2 & (uint)0x3E0) | ((uint)color.b >> 3 & 0x1F)) << (layer * 16);
		if(color.a == 0)
			value = 0;
		
		// A world coordinate becomes a cell by shifting right 13 and adding 512, so x = 0 lands in
		// cell 512. Each cell is then tested at its centre, 4096 past its corner.
		int min_x = Mathf.Max((Mathf.Min(new int[] {a.x, b.x, c.x, d.x}) >> 13) + 512, 0);
		int max_x = Mathf.Min((Mathf.Max(new int[] {a.x, b.x, c.x, d.x}) >> 13) + 512, 1023);
		int min_z = Mathf.Max((Mathf.Min(new int[] {a.z, b.z, c.z, d.z}) >> 13) + 512, 0);
		int max_z = Mathf.Min((Mathf.Max(new int[] {a.z, b.z, c.z, d.z}) >> 13) + 512, 1023);
		
		for(int z = min_z; z <= max_z; z++)
		{
			for(int x = min_x; x <= max_x; x++)
			{
				if(FixedMath.PointInsideQuad2D(a, b, c, d, new FixedVector2D(((x - 512) << 13) + 4096, ((z - 512) << 13) + 4096)))
				{
					int index = (z << 10) + x;
					m_mapData[index] = (m_mapData[index] & mask) | value;
				}
			}
		}
	}
	
	public void UpdatePoint(int layer, Color32 color, FixedVector2D p)
	{
		uint mask = (uint)0xFFFF0000 >> (layer * 16);
		uint value = ((uint)0x8000 | ((uint)color.r << 7 & (uint)0x7C00) | ((uint)color.g << 2 & (uint)0x3E0) | ((uint)color.b >> 3 & 0x1F)) << (layer * 16);
		if(color.a == 0)
			value = 0;
		
		int z = Mathf.Clamp((p.z >> 13) + 512, 0, 1023);
		int x = Mathf.Clamp((p.x >> 13) + 512, 0, 1023);
		int index = (z << 10) + x;
		m_mapData[index] = (m_mapData[index] & mask) | value;
	}
	
	/// <summary>
	/// Colours one pixel from the square block of 2^sizeBits cells starting at (x1, z1). Height is
	/// sampled at the block centre and at the centre of the next block diagonally; for sizeBits 2
	/// these are 2 and 6 cells past the corner. Height sets the base colour, and the difference
	/// between the two samples shades it.
	/// </summary>
	private Color32 GetAreaColor(int x1, int z1, int sizeBits, bool grayBase)
	{
		int size = 1 << sizeBits;
		
		int terrainHeight = m_gameState.m_terrainManager.GetFinalHeight(new FixedVector3D(((x1 - 512) << 13) + (size << 12), 0, ((z1 - 512) << 13) + (size << 12)));
		int terrainHeight2 = m_gameState.m_terrainManager.GetFinalHeight(new FixedVector3D(((x1 - 512) << 13) + ((size * 3) << 12), 0, ((z1 - 512) << 13) + ((size * 3) << 12)));
		
		int r = 0;
		int g = 0;
		int b = 0;
		int count = 0;
		for(int z = 0; z < size; z++)
		{
			for(int x = 0; x < size; x++)
			{
				uint data = m_mapData[((z1 + z) << 10) + x1 + x];
				
				if((data & 0x80000000) != 0) // line data
				{
					r += (int)((data >> 23) & 0xFF);
					g += (int)((data >> 18) & 0xFF);
					b += (int)((data >> 13) & 0xFF);
					count++;
				}
				else if((data & 0x00008000) != 0) // area data
				{
					r += (int)((data >> 7) & 0xFF);
					g += (int)((data >> 2) & 0xFF);
					b += (int)((data << 3) & 0xFF);
					count++;
				}
			}
		}
		
		Color32 c;
		
		int hw = Mathf.Clamp(0 - (terrainHeight >> 7), 0, 255); // water influence
		int ht = Mathf.Clamp(150 + (terrainHeight >> 11) + (hw >> 0), 100, 250); // height to color scale
		
		if(grayBase)
			{
				// underground style
				c = Color32.Lerp(new Color32(50, 50, 50, 220), new Color32(75, 75, 75, 220), ht / 256.0f);
				c = Color32.Lerp(c, new Color32(110, 110, 110, 220), hw / 256.0f);
			}
			else // overground style
			{
				c = Color32.Lerp(new Color32(10, 90, 0, 220), new Color32(70, 50, 30, 220), ht / 256.0f);
				c = Color32.Lerp(c, new Color32(50, 75, 95, 220), hw / 256.0f);
			}
		
		// Cell colours are blended in by the share of covered cells, so 4 set cells out of 16 move
		// the colour a quarter of the way toward their average.
		if(count > 0)
		{
			Color32 c2 = new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), (byte)255);
			c = Color32.Lerp(c, c2, count / (float)(size * size));
		}

		// Each channel is scaled by (65536 + shaded) / 65536, so a centre higher than the diagonal
		// sample brightens the pixel. Water depth in hw weakens the effect.
		int shaded = ((terrainHeight - terrainHeight2) << (7 - sizeBits)) / (32 + hw);
		c.r = (byte)Mathf.Clamp(c.r * (65536 + shaded) >> 16, 0, 255);
		c.g = (byte)Mathf.Clamp(c.g * (65536 + shaded) >> 16, 0, 255);
		c.b = (byte)Mathf.Clamp(c.b * (65536 + shaded) >> 16, 0, 255);
		
		c.a = (byte)Mathf.Clamp((terrainHeight >> 14) + 128, 127, 255);
		
		return c;
	}
	
	/// <summary>
	/// Each call renders 4 rows of the 256 image or 8 rows of the 512 image, so 64 calls finish
	/// either size. The buffers are swapped only after m_tickLock is released.
	/// </summary>
	public void Tick()
	{
		bool complete = false;
		
		while(!Monitor.TryEnter(m_tickLock, GameState.SYNCHRONIZE_TIMEOUT));
		try
		{
			// With m_zoom 0 the image starts at cell 0, and in the small image each pixel covers a
			// 4×4 block (256 × 4 = 1024 cells). With m_zoom 1 it starts at cell 256 and uses 2×2
			// blocks over the middle 512 cells.
			int x_offset = 512 - (512 >> m_zoom);
			int z_offset = 512 - (512 >> m_zoom);
			bool isActive = m_gameState.m_dataManager != null && m_gameState.m_dataManager.m_dataviewState != DataManager.DataviewState.None;
			
			if(m_requireLarge)
			{
				for(int z = 0; z < 8; z++)
				{
					for(int x = 0; x < 512; x++)
					{
						m_workBuffer2[((z + (m_position << 3)) << 9) + x] = GetAreaColor(x_offset + (x << (1 - m_zoom)), z_offset + ((z + (m_position << 3)) << (1 - m_zoom)), 1 - m_zoom, isActive);
					}
				}
			}
			else
			{
				for(int z = 0; z < 4; z++)
				{
					for(int x = 0; x < 256; x++)
					{
						m_workBuffer[((z + (m_position << 2)) << 8) + x] = GetAreaColor(x_offset + (x << (2 - m_zoom)), z_offset + ((z + (m_position << 2)) << (2 - m_zoom)), 2 - m_zoom, isActive);
					}
				}
			}
			
			m_position += 1;
			if(m_position == 64)
			{
				m_position = 0;
				complete = true;
			}
		}
		finally
		{
			Monitor.Exit(m_tickLock);
		}
		
		if(complete)
			BufferReady();
	}
}
