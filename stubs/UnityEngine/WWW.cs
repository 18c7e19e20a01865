// Stand-in for the engine's WWW: fetches a URL. This machine has no network: a file:// URL is read
// from disk at once; any other URL fails as an unreachable host does (error set, no bytes).
using System;
using System.IO;
using System.Text;
using StandIn;

namespace UnityEngine
{
	public sealed class WWW : IDisposable, IWaitable
	{
		private readonly string m_url;
		private byte[] m_bytes = new byte[0];
		private string m_error;
		private AssetBundle m_assetBundle;
		private bool m_disposed;

		public WWW(string url)
		{
			m_url = url ?? string.Empty;
			int scheme = m_url.IndexOf("://", StringComparison.Ordinal);
			if (scheme <= 0)
			{
				m_error = "<url> malformed";
			}
			else if (m_url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
			{
				string path = m_url.Substring(7);
				if (File.Exists(path))
					m_bytes = File.ReadAllBytes(path);
				else
					m_error = "Couldn't open file " + path;
			}
			else
			{
				string host = m_url.Substring(scheme + 3);
				int slash = host.IndexOfAny(new char[] { '/', ':', '?' });
				m_error = "Couldn't resolve host '" + (slash < 0 ? host : host.Substring(0, slash)) + "'";
			}
		}

		public float progress
		{
			get { return 1f; }
		}

		bool IWaitable.IsDone
		{
			get { return true; }
		}

		/// <summary>The bundle in the fetched bytes, or null (with an error logged) when they are
		/// not one.</summary>
		public AssetBundle assetBundle
		{
			get
			{
				if (m_assetBundle == null && m_error == null && !m_disposed)
				{
					m_assetBundle = AssetBundle.Read(m_bytes, Path.GetFileNameWithoutExtension(m_url));
					if (m_assetBundle == null)
						Debug.LogError("The asset bundle '" + m_url + "' can't be loaded because it was not built with the right version or build target.");
				}
				return m_assetBundle;
			}
		}

		/// <summary>A silent clip named after the file, as long as the .wav or .ogg file says.</summary>
		public AudioClip GetAudioClip(bool threeD, bool stream)
		{
			float length = m_url.EndsWith(".ogg", StringComparison.OrdinalIgnoreCase) ? AudioClip.OggLength(m_bytes) : AudioClip.WavLength(m_bytes);
			return new AudioClip(Path.GetFileNameWithoutExtension(m_url), length);
		}

		public void Dispose()
		{
			m_disposed = true;
			m_bytes = new byte[0];
		}
	}
}
