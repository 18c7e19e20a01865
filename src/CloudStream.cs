/*
 * Streams one save file in either direction, from a local file, Steam Cloud parts, or a downloaded
 * Workshop item. Writes always go to filename + ".tmp", and Finish (run from Close or Dispose)
 * commits them: it uploads each part to the cloud or just replaces the local file, then updates
 * CloudManager.m_files. Callers split cloud output into parts with NextPart, and both constructors
 * call it once, so m_part counts the parts begun. Seeking, Length and Position are not supported.
 */
using System;
using System.IO;
using UnityEngine;
using ManagedSteam;
using ManagedSteam.SteamTypes;

public class CloudStream : Stream
{
	string m_filename;
	string m_cloudName;
	Stream m_stream;
	int m_part;
	bool m_cloud;
	bool m_write;
	bool m_cancelled;
	/// <summary>
	/// Byte length of each written part, derived from the temp file position when NextPart or
	/// Finish runs. Stays null when no write stream was open, and Finish then uploads the whole
	/// temp file as part0.
	/// </summary>
	int[] m_partSize;
	int m_lastPos;
	byte[] m_buffer;

	/// <summary>
	/// Reads a downloaded Workshop item into memory. The size comes from SteamManager.FileSizes (0
	/// if missing) and is capped by a positive maxSize. With m_cloud false, NextPart here only
	/// advances m_part.
	/// </summary>
	public CloudStream(UGCHandle handle, int maxSize)
	{
		m_filename=null;
		m_cloudName=null;
		m_cloud=false;
		m_write=false;
		m_part=0;
		m_lastPos=0;

		var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

		int size;
		Singleton<SteamManager>.instance.FileSizes.TryGetValue(handle, out size);
		if (maxSize > 0 && maxSize < size)
			size=maxSize;

		MemoryStream stream=new MemoryStream(size);
		stream.SetLength(size);

		iCloud.UGCDownload(handle);
		iCloud.UGCRead(handle, stream.GetBuffer());

		m_stream=stream;

		NextPart();
	}

	public CloudStream(string filename, bool cloud, bool write, bool tmpFileWritten)
	{
		m_filename=filename;
		// The cloud name is kept even for local-only streams, so a local commit can delete a stale
		// cloud copy of the same path.
		if (m_filename.StartsWith(Application.persistentDataPath+"/") && !Singleton<SteamManager>.instance.Failed)
			m_cloudName=CloudManager.EscapeString(filename.Substring(Application.persistentDataPath.Length + 1));
		else
			m_cloudName=null;
		m_stream=null;
		m_cloud=cloud;
		m_write=write;
		m_part=0;
		m_lastPos=0;

		if (write)
		{
			if (!tmpFileWritten)
				m_stream=new FileStream(m_filename+".tmp", FileMode.Create, FileAccess.Write, FileShare.None);
		}
		else
		{
			if (!cloud)
				m_stream=new FileStream(m_filename, FileMode.Open, FileAccess.Read, FileShare.Read);
		}

		NextPart();
	}

	public override bool CanRead
	{
		get
		{
			return !m_write;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return false;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return m_write;
		}
	}

	public override long Length
	{
		get
		{
			throw new Exception("Cannot get stream length");
		}
	}

	public override long Position
	{
		get
		{
			throw new Exception("Cannot get stream position");
		}
		set
		{
			throw new Exception("Cannot set stream position");
		}
	}

	/// <summary>
	/// When writing to the cloud, closes the current part at the current temp file position.
	/// Writing 300 bytes, calling NextPart, then writing 200 more gives part sizes [300, 200] after
	/// Finish. When reading, loads part m_part into memory. If part0 cannot be read in full, it
	/// switches to the local file and clears m_cloud. Any other failed part gives an empty stream.
	/// </summary>
	public void NextPart()
	{
		if (m_cloud)
		{
			if (m_write)
			{
				if (m_stream != null)
				{
					Flush();
					int pos=(int) m_stream.Position;

					int[] tmpPartSize=new int[m_part+1];
					if (m_part >= 1)
					{
						m_partSize[m_part-1]=pos-m_lastPos;
						m_partSize.CopyTo(tmpPartSize, 0);
					}
					tmpPartSize[m_part]=0;

					m_partSize=tmpPartSize;
					m_lastPos=pos;
				}
			}
			else
			{
				var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;
				int size=iCloud.GetSize(m_cloudName + "-part" + m_part);
				MemoryStream stream=new MemoryStream(size);
				stream.SetLength(size);

				if (size > 0 && iCloud.Read(m_cloudName + "-part" + m_part, stream.GetBuffer()) == size)
					m_stream=stream;
				else if (m_part == 0 && File.Exists(m_filename))
				{
					m_stream=new FileStream(m_filename, FileMode.Open, FileAccess.Read, FileShare.Read);
					m_cloud=false;
				}
				else
				{
					m_stream=stream;
				}
			}
		}

		++m_part;
	}

	public long PartSize()
	{
		if (m_stream != null)
			return m_stream.Length;
		return 0L;
	}

	/// <summary>
	/// Closes the stream, deletes the temp file when writing, and sets m_cancelled so Finish
	/// commits nothing.
	/// </summary>
	public void Cancel()
	{
		if (m_stream != null)
		{
			m_stream.Close();
			m_stream=null;

			if (m_write)
				File.Delete(m_filename+".tmp");
		}

		m_cancelled=true;
	}

	protected override void Dispose(bool disposing)
	{
		Finish();
		base.Dispose(disposing);
	}

	public override void Close()
	{
		Finish();
		base.Close();
	}

	/// <summary>
	/// m_cancelled makes this run once, because both Close and Dispose call it.
	/// </summary>
	void Finish()
	{
		if (m_cancelled)
			return;
		m_cancelled=true;

		if (m_stream != null)
		{
			if (m_write && m_cloud && m_part >= 1)
				m_partSize[m_part-1]=(int) m_stream.Position-m_lastPos;

			m_stream.Flush();
			m_stream.Close();
			m_stream=null;
		}

		if (m_write)
		{
			if (m_cloud)
			{
				var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;
				try
				{
					if (m_partSize == null)
					{
						byte[] buf=File.ReadAllBytes(m_filename+".tmp");
						if (!iCloud.Write(m_cloudName+"-part0", buf))
							throw new Exception("Cloud write failed!");
					}
					else
					{
						Stream file=new FileStream(m_filename+".tmp", FileMode.Open, FileAccess.Read, FileShare.Read);
						try
						{
							for (int i=0; i<m_part; ++i)
							{
								int size=m_partSize[i];
								byte[] buf=new byte[size];
								if (file.Read(buf, 0, size) != size)
									throw new Exception("File read failed!");
								if (!iCloud.Write(m_cloudName+"-part"+i, buf))
									throw new Exception("Cloud write failed!");
							}
						}
						finally
						{
							file.Close();
						}
					}
					string tmpFilename=m_filename.Substring(Application.persistentDataPath.Length);
					int parts;
					if (CloudManager.instance.m_files.TryGetValue(tmpFilename, out parts))
					{
						// Deletes parts left from a longer earlier version. If it had 4 parts and
						// this write has 2, parts 3 and 2 are removed.
						for (int i=parts-1; i>=m_part; --i)
							iCloud.Delete(m_cloudName + "-part" + i);
					}
					CloudManager.instance.m_files[tmpFilename]=m_part;
					File.Delete(m_filename);
					File.Move(m_filename+".tmp", m_filename);
				}
				catch (Exception e)
				{
					// If the upload fails, the local file still takes the new data and every cloud
					// part is dropped, so no outdated cloud copy remains.
					AllaNia.Error(LogLevel.Core, e.Message+"\n"+e.StackTrace);
					File.Delete(m_filename);
					File.Move(m_filename+".tmp", m_filename);
					string tmpFilename=m_filename.Substring(Application.persistentDataPath.Length);
					int parts;
					if (CloudManager.instance.m_files.TryGetValue(tmpFilename, out parts))
					{
						for (int i=parts-1; i>=0; --i)
							iCloud.Delete(m_cloudName + "-part" + i);
						CloudManager.instance.m_files.Remove(tmpFilename);
					}
				}
			}
			else
			{
				File.Delete(m_filename);
				File.Move(m_filename+".tmp", m_filename);
				// After a local-only write, any cloud copy of the path is deleted, because
				// ReadFile prefers the cloud copy when the path is in m_files.
				if (m_cloudName != null)
				{
					var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;
					string tmpFilename=m_filename.Substring(Application.persistentDataPath.Length);
					int parts;
					if (CloudManager.instance.m_files.TryGetValue(tmpFilename, out parts))
					{
						for (int i=parts-1; i>=0; --i)
							iCloud.Delete(m_cloudName + "-part" + i);
						CloudManager.instance.m_files.Remove(tmpFilename);
					}
				}
			}
		}
	}

	public override void Flush()
	{
		if (m_write && m_stream != null)
			m_stream.Flush();
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		return m_stream.Read(buffer, offset, count);
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		throw new Exception("Cannot seek stream position");
	}

	public override void SetLength(long value)
	{
		throw new Exception("Cannot set stream length");
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		m_stream.Write(buffer, offset, count);
	}

	public override void WriteByte(byte value)
	{
		m_stream.WriteByte(value);
	}

	public override int ReadByte()
	{
		return m_stream.ReadByte();
	}
}
