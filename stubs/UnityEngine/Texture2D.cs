// Stand-in for the engine's Texture2D: an image with real pixels (rows bottom to top, as the
// engine's), PNG encoding and decoding (zlib from System.IO.Compression, CRC-32 per chunk), and
// ReadPixels from the active render texture (which only ever holds its clear colour).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
	public class Texture2D : Texture
	{
		/// <summary>
		/// Every format keeps 8 bits per channel here, so float formats lose precision, unlike
		/// Unity.
		/// </summary>
		private Color32[] m_pixels;
		private TextureFormat m_format;
		private bool m_mipmap;

		public Texture2D(int width, int height)
			: this(width, height, TextureFormat.ARGB32, true)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap)
			: this(width, height, format, mipmap, false)
		{
		}

		public Texture2D(int width, int height, TextureFormat format, bool mipmap, bool linear)
		{
			m_format = format;
			m_mipmap = mipmap;
			Allocate(width, height);
		}

		/// <summary>A blank placeholder: 2x2 white.</summary>
		internal Texture2D()
			: this(2, 2, TextureFormat.ARGB32, false)
		{
			for (int i = 0; i < m_pixels.Length; i++)
				m_pixels[i] = new Color32(255, 255, 255, 255);
		}

		private void Allocate(int width, int height)
		{
			m_width = Math.Max(width, 1);
			m_height = Math.Max(height, 1);
			m_pixels = new Color32[m_width * m_height];
		}

		internal override Object CloneAsset()
		{
			Texture2D copy = (Texture2D)base.CloneAsset();
			copy.m_pixels = (Color32[])m_pixels.Clone();
			return copy;
		}

		public void SetPixel(int x, int y, Color color)
		{
			// Out-of-range coordinates are ignored here; Unity clamps or repeats them by the
			// texture's wrap mode.
			if (x < 0 || y < 0 || x >= m_width || y >= m_height)
				return;
			m_pixels[y * m_width + x] = color;
		}

		public Color[] GetPixels()
		{
			Color[] result = new Color[m_pixels.Length];
			for (int i = 0; i < result.Length; i++)
				result[i] = m_pixels[i];
			return result;
		}

		public Color32[] GetPixels32()
		{
			return (Color32[])m_pixels.Clone();
		}

		public void SetPixels32(Color32[] colors)
		{
			if (colors.Length != m_pixels.Length)
				throw new ArgumentException("Array size must be at least width*height");
			Array.Copy(colors, m_pixels, colors.Length);
		}

		/// <summary>Uploads to the GPU in the engine; here the pixels are already in place.</summary>
		public void Apply()
		{
		}

		public void Apply(bool updateMipmaps)
		{
		}

		/// <summary>New size; the contents are undefined afterwards, as the engine's (here: cleared).</summary>
		public bool Resize(int width, int height)
		{
			Allocate(width, height);
			return true;
		}

		/// <summary>Copies the source rectangle of the active render target (bottom-left origin) to
		/// (destX, destY). A render target here holds only its clear colour; the screen is black.</summary>
		public void ReadPixels(Rect source, int destX, int destY)
		{
			RenderTexture target = RenderTexture.active;
			Color32 fill = target != null ? (Color32)target.m_clearColor : new Color32(0, 0, 0, 255);
			int w = (int)source.width, h = (int)source.height;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
					SetPixel(destX + x, destY + y, fill);
		}

		/// <summary>Packs the textures into this one, shelf by shelf; returns each one's UV rect.</summary>
		public Rect[] PackTextures(Texture2D[] textures, int padding, int maximumAtlasSize, bool makeNoLongerReadable)
		{
			// makeNoLongerReadable is ignored, so the pixels stay readable afterwards, unlike
			// Unity.
			int atlasWidth = 1;
			int total = 0;
			foreach (Texture2D t in textures)
			{
				if (t == null)
					continue;
				total += (t.width + padding) * (t.height + padding);
				while (atlasWidth < t.width + padding)
					atlasWidth <<= 1;
			}
			while (atlasWidth * atlasWidth < total)
				atlasWidth <<= 1;
			atlasWidth = Math.Min(atlasWidth, maximumAtlasSize);
			int[] xs = new int[textures.Length], ys = new int[textures.Length];
			int cx = 0, cy = 0, shelf = 0;
			for (int i = 0; i < textures.Length; i++)
			{
				Texture2D t = textures[i];
				if (t == null)
					continue;
				if (cx + t.width > atlasWidth)
				{
					cx = 0;
					cy += shelf + padding;
					shelf = 0;
				}
				xs[i] = cx;
				ys[i] = cy;
				cx += t.width + padding;
				shelf = Math.Max(shelf, t.height);
			}
			// Unlike Unity, the height is not limited to maximumAtlasSize.
			int atlasHeight = 1;
			while (atlasHeight < cy + shelf)
				atlasHeight <<= 1;
			Allocate(atlasWidth, atlasHeight);
			Rect[] rects = new Rect[textures.Length];
			for (int i = 0; i < textures.Length; i++)
			{
				Texture2D t = textures[i];
				if (t == null)
					continue;
				// Pixels past the atlas edge are dropped while the rect keeps the full size; Unity
				// scales textures down to fit maximumAtlasSize instead.
				for (int y = 0; y < t.height && ys[i] + y < m_height; y++)
					for (int x = 0; x < t.width && xs[i] + x < m_width; x++)
						m_pixels[(ys[i] + y) * m_width + xs[i] + x] = t.m_pixels[y * t.width + x];
				rects[i] = new Rect((float)xs[i] / m_width, (float)ys[i] / m_height, (float)t.width / m_width, (float)t.height / m_height);
			}
			return rects;
		}

		/// <summary>An 8-bit RGBA PNG of the pixels (top row first, as PNG has it).</summary>
		public byte[] EncodeToPNG()
		{
			MemoryStream raw = new MemoryStream();
			for (int y = m_height - 1; y >= 0; y--)
			{
				raw.WriteByte(0);
				for (int x = 0; x < m_width; x++)
				{
					Color32 c = m_pixels[y * m_width + x];
					raw.WriteByte(c.r);
					raw.WriteByte(c.g);
					raw.WriteByte(c.b);
					raw.WriteByte(c.a);
				}
			}
			MemoryStream compressed = new MemoryStream();
			using (ZLibStream z = new ZLibStream(compressed, CompressionLevel.Optimal, true))
				raw.WriteTo(z);
			MemoryStream png = new MemoryStream();
			png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
			byte[] header = new byte[13];
			WriteInt(header, 0, m_width);
			WriteInt(header, 4, m_height);
			header[8] = 8;
			header[9] = 6;
			WriteChunk(png, "IHDR", header);
			WriteChunk(png, "IDAT", compressed.ToArray());
			WriteChunk(png, "IEND", new byte[0]);
			return png.ToArray();
		}

		/// <summary>Replaces size and pixels with a PNG image (8-bit grey, RGB, palette, grey+alpha
		/// or RGBA, not interlaced); false when the data is not such a PNG.</summary>
		public bool LoadImage(byte[] data)
		{
			try
			{
				return DecodePng(data);
			}
			catch (Exception)
			{
				return false;
			}
		}

		private bool DecodePng(byte[] data)
		{
			// JPG data returns false here, though Unity's LoadImage also reads JPG.
			if (data == null || data.Length < 8 || data[0] != 137 || data[1] != 80 || data[2] != 78 || data[3] != 71)
				return false;
			int width = 0, height = 0, colorType = 0, bitDepth = 0, interlace = 0;
			byte[] palette = null, alphas = null;
			MemoryStream idat = new MemoryStream();
			int pos = 8;
			while (pos + 8 <= data.Length)
			{
				int length = ReadInt(data, pos);
				string type = Encoding.ASCII.GetString(data, pos + 4, 4);
				int body = pos + 8;
				if (type == "IHDR")
				{
					width = ReadInt(data, body);
					height = ReadInt(data, body + 4);
					bitDepth = data[body + 8];
					colorType = data[body + 9];
					interlace = data[body + 12];
				}
				else if (type == "PLTE")
				{
					palette = new byte[length];
					Array.Copy(data, body, palette, 0, length);
				}
				else if (type == "tRNS")
				{
					alphas = new byte[length];
					Array.Copy(data, body, alphas, 0, length);
				}
				else if (type == "IDAT")
				{
					idat.Write(data, body, length);
				}
				else if (type == "IEND")
				{
					break;
				}
				pos = body + length + 4;
			}
			int channels;
			switch (colorType)
			{
				case 0: channels = 1; break;
				case 2: channels = 3; break;
				case 3: channels = 1; break;
				case 4: channels = 2; break;
				case 6: channels = 4; break;
				default: return false;
			}
			if (bitDepth != 8 || interlace != 0 || width <= 0 || height <= 0 || (colorType == 3 && palette == null))
				return false;
			idat.Position = 0;
			MemoryStream raw = new MemoryStream();
			using (ZLibStream z = new ZLibStream(idat, CompressionMode.Decompress))
				z.CopyTo(raw);
			byte[] bytes = raw.ToArray();
			int stride = width * channels;
			if (bytes.Length < (stride + 1) * height)
				return false;
			byte[] previous = new byte[stride];
			byte[] line = new byte[stride];
			Color32[] pixels = new Color32[width * height];
			for (int row = 0; row < height; row++)
			{
				int filter = bytes[row * (stride + 1)];
				Array.Copy(bytes, row * (stride + 1) + 1, line, 0, stride);
				Unfilter(filter, line, previous, channels);
				int y = height - 1 - row;
				for (int x = 0; x < width; x++)
				{
					int i = x * channels;
					Color32 c;
					switch (colorType)
					{
						case 0: c = new Color32(line[i], line[i], line[i], 255); break;
						case 2: c = new Color32(line[i], line[i + 1], line[i + 2], 255); break;
						case 3:
							int p = line[i];
							c = new Color32(palette[p * 3], palette[p * 3 + 1], palette[p * 3 + 2], alphas != null && p < alphas.Length ? alphas[p] : (byte)255);
							break;
						case 4: c = new Color32(line[i], line[i], line[i], line[i + 1]); break;
						default: c = new Color32(line[i], line[i + 1], line[i + 2], line[i + 3]); break;
					}
					pixels[y * width + x] = c;
				}
				byte[] swap = previous;
				previous = line;
				line = swap;
			}
			m_width = width;
			m_height = height;
			m_pixels = pixels;
			return true;
		}

		private static void Unfilter(int filter, byte[] line, byte[] previous, int bpp)
		{
			for (int i = 0; i < line.Length; i++)
			{
				int a = i >= bpp ? line[i - bpp] : 0;
				int b = previous[i];
				int c = i >= bpp ? previous[i - bpp] : 0;
				int add;
				switch (filter)
				{
					case 1: add = a; break;
					case 2: add = b; break;
					case 3: add = (a + b) / 2; break;
					case 4:
						int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
						add = pa <= pb && pa <= pc ? a : (pb <= pc ? b : c);
						break;
					default: add = 0; break;
				}
				line[i] = (byte)(line[i] + add);
			}
		}

		private static int ReadInt(byte[] data, int pos)
		{
			return (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
		}

		private static void WriteInt(byte[] data, int pos, int value)
		{
			data[pos] = (byte)(value >> 24);
			data[pos + 1] = (byte)(value >> 16);
			data[pos + 2] = (byte)(value >> 8);
			data[pos + 3] = (byte)value;
		}

		private static void WriteChunk(Stream png, string type, byte[] body)
		{
			byte[] head = new byte[8];
			WriteInt(head, 0, body.Length);
			Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
			png.Write(head, 0, 8);
			png.Write(body, 0, body.Length);
			uint crc = Crc32(head, 4, 4, 0xFFFFFFFFu);
			crc = Crc32(body, 0, body.Length, crc) ^ 0xFFFFFFFFu;
			byte[] tail = new byte[4];
			WriteInt(tail, 0, (int)crc);
			png.Write(tail, 0, 4);
		}

		private static uint[] s_crcTable;

		private static uint Crc32(byte[] data, int offset, int count, uint crc)
		{
			if (s_crcTable == null)
			{
				uint[] table = new uint[256];
				for (uint n = 0; n < 256; n++)
				{
					uint c = n;
					for (int k = 0; k < 8; k++)
						c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
					table[n] = c;
				}
				s_crcTable = table;
			}
			for (int i = offset; i < offset + count; i++)
				crc = s_crcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
			return crc;
		}
	}
}
