/*
 * Player action that paints zone colours into a 256 by 256 grid of Color32 cells owned by the
 * acting player's company. Each position in m_positions stamps a round brush through ApplyBrush,
 * with a solid core and a blended rim. The colour is packed into one uint, alpha in the top byte
 * followed by red, green and blue, for both .NET ISerializable and DataSerializer. ApplyAction
 * creates the company grid on first use, keeps the minimap's zone buffer informed, and copies the
 * strokes into the ZoneTool's temp buffer when a teammate is the local player.
 */
using System;
using System.Runtime.Serialization;
using UnityEngine;

[Serializable]
public class SetZonesAction : ActionManager.PlayerAction
{
	public SetZonesAction()
	{
	}

	public SetZonesAction(Color32 color, int brushSize, FixedVector2D[] positions, PlayerBase player) : base(player)
	{
		// The ZoneTool is located through the PlayerTools tag because neither serializer writes
		// it; AfterDeserialize looks it up again.
		this.m_zoneTool = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ZoneTool>();
		this.m_color = color;
		this.m_brushSize = brushSize;
		this.m_positions = positions;
	}

	protected SetZonesAction(SerializationInfo info, StreamingContext context) : base(info, context)
	{
		this.m_zoneTool = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ZoneTool>();
		uint @uint = info.GetUInt32("color");
		this.m_color = new Color32((byte)((@uint & 16711680u) >> 16), (byte)((@uint & 65280u) >> 8), (byte)(@uint & 255u), (byte)((@uint & 4278190080u) >> 24));
		this.m_brushSize = info.GetInt32("brushSize");
		this.m_positions = (FixedVector2D[])info.GetValue("positions", typeof(FixedVector2D[]));
	}

	public override void GetObjectData(SerializationInfo info, StreamingContext context)
	{
		base.GetObjectData(info, context);
		// Packing example: r 255, g 128, b 0, a 255 gives 0xFFFF8000, and the masks in the readers
		// reverse this.
		info.AddValue("color", (uint)this.m_color.r << 16 | (uint)this.m_color.g << 8 | (uint)this.m_color.b | (uint)this.m_color.a << 24);
		info.AddValue("brushSize", this.m_brushSize);
		info.AddValue("positions", this.m_positions);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteUInt32((uint)this.m_color.r << 16 | (uint)this.m_color.g << 8 | (uint)this.m_color.b | (uint)this.m_color.a << 24);
		s.WriteInt32(this.m_brushSize);
		// A null array is written as count 0, so Deserialize then produces an empty array rather
		// than null.
		int num = (this.m_positions != null) ? this.m_positions.Length : 0;
		// The count is written as a 24-bit integer to match ReadInt24 in Deserialize.
		s.WriteInt24(num);
		for (int i = 0; i < num; i++)
		{
			this.m_positions[i].Serialize24(s);
		}
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		uint num = s.ReadUInt32();
		this.m_color = new Color32((byte)((num & 16711680u) >> 16), (byte)((num & 65280u) >> 8), (byte)(num & 255u), (byte)((num & 4278190080u) >> 24));
		this.m_brushSize = s.ReadInt32();
		int num2 = s.ReadInt24();
		this.m_positions = new FixedVector2D[num2];
		for (int i = 0; i < num2; i++)
		{
			this.m_positions[i].Deserialize24(s);
		}
	}

	public override void AfterDeserialize(DataSerializer s)
	{
		base.AfterDeserialize(s);
		this.m_zoneTool = GameObject.FindGameObjectWithTag("PlayerTools").GetComponent<ZoneTool>();
	}

	public override bool CheckAction(GameState gameState)
	{
		return this.m_positions != null;
	}

	public override void ApplyAction(GameState gameState)
	{
		AllaNia.Log(LogLevel.Core, "Applying SetZonesAction for player: " + this.m_player.m_playerData.m_name);
		Color32[] array = this.m_player.m_playerData.m_companyData.m_zones;
		if (array == null)
		{
			// The grid is created lazily with every cell opaque black (0, 0, 0, 255); 65536 = 256
			// × 256 matches the i << 8 | j indexing in ApplyBrush.
			array = new Color32[65536];
			for (int i = 0; i < 65536; i++)
			{
				array[i] = new Color32(0, 0, 0, byte.MaxValue);
			}
			this.m_player.m_playerData.m_companyData.m_zones = array;
			// The minimap adopts the new grid only when it belongs to the local player's company
			// and the minimap has no zone buffer yet.
			if (gameState.m_localPlayer.m_playerData.m_companyData == this.m_player.m_playerData.m_companyData && gameState.m_minimapRenderer.m_zoneBuffer == null)
			{
				gameState.m_minimapRenderer.m_zoneBuffer = array;
			}
		}
		foreach (FixedVector2D brushCenter in this.m_positions)
		{
			SetZonesAction.ApplyBrush(brushCenter, this.m_brushSize, this.m_color, array);
		}
		// The minimap is flagged only if it is displaying this exact array.
		if (gameState.m_minimapRenderer.m_zoneBuffer == array)
		{
			gameState.m_minimapRenderer.m_zonesUpdated = true;
		}
		// When the local player is a different player of the same company, the ZoneTool's temp
		// buffer also receives the strokes, if that buffer exists.
		if (gameState.m_localPlayer.m_playerData != this.m_player.m_playerData && gameState.m_localPlayer.m_playerData.m_companyData == this.m_player.m_playerData.m_companyData)
		{
			array = this.m_zoneTool.m_tempBuffer;
			if (array != null)
			{
				foreach (FixedVector2D brushCenter2 in this.m_positions)
				{
					SetZonesAction.ApplyBrush(brushCenter2, this.m_brushSize, this.m_color, array);
				}
			}
			if (gameState.m_minimapRenderer.m_zoneBuffer == array)
			{
				gameState.m_minimapRenderer.m_zonesUpdated = true;
			}
		}
	}

	public static void ApplyBrush(FixedVector2D center, int brushSize, Color32 color, Color32[] buffer)
	{
		// Cell bounds: coordinates are offset by 4194304 and shifted right by 15, so each cell
		// spans 32768 units; e.g. x = 0 with brushSize 0 gives (0 + 4194304) >> 15 = 128. Clamping
		// to 0..255 keeps brushes near the edge inside the grid.
		int num = Mathf.Clamp(center.x + 4194304 - brushSize >> 15, 0, 255);
		int num2 = Mathf.Clamp(center.x + 4194304 + brushSize >> 15, 0, 255);
		int num3 = Mathf.Clamp(center.z + 4194304 - brushSize >> 15, 0, 255);
		int num4 = Mathf.Clamp(center.z + 4194304 + brushSize >> 15, 0, 255);
		// num5 and num6 are the squared inner and outer radii, brushSize minus and plus half a
		// cell (16384); comparing squared distances avoids a square root for core cells.
		long num5 = (long)(brushSize - 16384) * (long)(brushSize - 16384);
		long num6 = (long)(brushSize + 16384) * (long)(brushSize + 16384);
		for (int i = num3; i <= num4; i++)
		{
			for (int j = num; j <= num2; j++)
			{
				// Cell centre: j = 128 gives (128 << 15) + 16384 - 4194304 = 16384, the middle of
				// the cell that starts at 0.
				FixedVector2D v = new FixedVector2D((j << 15) + 16384 - 4194304, (i << 15) + 16384 - 4194304);
				long num7 = FixedMath.VectorLengthSq2D(v - center);
				if (num7 < num6)
				{
					if (num7 <= num5)
					{
						// Cells within the inner radius take the brush colour outright.
						buffer[i << 8 | j] = color;
					}
					else
					{
						// In the rim the weight num8 falls from 32768 at the inner radius to 0 at
						// the outer; at a distance of exactly brushSize it is 16384, a half blend.
						int num8 = brushSize + 16384 - FixedMath.Sqrt(num7);
						Color32 color2 = buffer[i << 8 | j];
						// Channel blend: old 100, brush 200, weight 16384 gives 100 + (100 * 16384
						// >> 15) = 150; the byte cast and += wrap, so a negative difference still
						// lowers the channel, e.g. 200 toward 100 also gives 150.
						color2.r += (byte)((int)(color.r - color2.r) * num8 >> 15);
						color2.g += (byte)((int)(color.g - color2.g) * num8 >> 15);
						color2.b += (byte)((int)(color.b - color2.b) * num8 >> 15);
						color2.a += (byte)((int)(color.a - color2.a) * num8 >> 15);
						buffer[i << 8 | j] = color2;
					}
				}
			}
		}
	}

	public Color32 m_color;

	public int m_brushSize;

	[NonSerialized]
	public FixedVector2D[] m_positions;

	public ZoneTool m_zoneTool;
}
