/*
 * Keeps one view of save files that may live on local disk, in Steam Cloud, or as finished
 * Workshop downloads, and routes each read, write, share, publish and delete to the right store.
 * Each cloud file is stored as the escaped path plus "-part" plus an index, and m_files maps "/"
 * plus the path relative to Application.persistentDataPath to its part count. Initialize fills
 * m_files lazily from the cloud listing on the first public call, and every cloud branch is
 * skipped while m_files is null. Reading and writing go through CloudStream, which updates m_files
 * when a write is committed, while Workshop items are named ":id:name".
 */
using System;
using System.IO;
using System.Collections.Generic;
using ManagedSteam.SteamTypes;
using ManagedSteam;
using UnityEngine;

public class CloudManager : Singleton<CloudManager>
{
	[NonSerialized]
	bool m_initialized=false;

	[NonSerialized]
	public Dictionary<string, int> m_files;

	// List local files + cloud files
	public string[] GetFiles(string path, string extension, out bool[] cloud)
	{
		Initialize();

		DirectoryInfo info = null;
		FileInfo[]    files = null;

		try
		{
			info = new DirectoryInfo(path);
			files = info.GetFiles("*"+extension);
		}
		catch (DirectoryNotFoundException)
		{
		}

		// The directory path is turned into an m_files prefix. With persistentDataPath "/p", "/p"
		// becomes "/" and "/p/saves" becomes "/saves/"; any other path is listed from disk only.
		bool doCloud=false;
		if (path == Application.persistentDataPath)
		{
			path="/";
			doCloud=true;
		}
		else if (path.StartsWith(Application.persistentDataPath+"/"))
		{
			path=path.Substring(Application.persistentDataPath.Length)+"/";
			doCloud=true;
		}

		if (m_files == null)
			doCloud=false;

		int num=0;
		if (doCloud)
		{
			if (files != null)
			{
				foreach (FileInfo file in files)
				{
					if (!m_files.ContainsKey(path+file.Name))
						++num;
				}
			}

			foreach (string filename in m_files.Keys)
			{
				// The last-slash test keeps only direct children. For prefix "/saves/" (length 7),
				// "/saves/a.sav" has its last '/' at 6 and matches, but "/saves/old/a.sav" does
				// not.
				if (filename.StartsWith(path) && filename.EndsWith(extension) && filename.LastIndexOf('/') == path.Length-1)
					++num;
			}
		}
		else if (files != null)
			num+=files.Length;

		string[] outFiles=new string[num];
		cloud=new bool[num];
		num=0;
		if (doCloud)
		{
			foreach (string filename in m_files.Keys)
			{
				if (filename.StartsWith(path) && filename.EndsWith(extension) && filename.LastIndexOf('/') == path.Length-1)
				{
					// Substring(1) drops the leading "/" so the name matches the escaped key used
					// in storage; part0 being persisted decides the cloud flag.
					string tmpFilename=EscapeString(filename.Substring(1))+"-part0";
					outFiles[num]=filename.Substring(path.Length);
					cloud[num]=Singleton<SteamManager>.instance.SteamInterface.Cloud.Persisted(tmpFilename);
					++num;
				}
			}
		}

		if (files != null)
		{
			foreach (FileInfo file in files)
			{
				if (!doCloud || !m_files.ContainsKey(path+file.Name))
				{
					outFiles[num]=file.Name;
					cloud[num]=false;
					++num;
				}
			}
		}

		return outFiles;
	}

	/// <summary>
	/// Lists Workshop items from the published dictionary and then the subscribed one, keeping
	/// entries with a non-zero id, publish state 3, a tag string equal to type, and a complete
	/// download. Each is returned as ":id:name", the form ReadFile and FileExists accept.
	/// </summary>
	public string[] GetWorkshopFiles(string type)
	{
		List<string> outFiles=new List<string>();

		Dictionary<ulong, SteamManager.WorkshopFile> files=Singleton<SteamManager>.instance.PublishedFiles;
		foreach (KeyValuePair<ulong, SteamManager.WorkshopFile> entry in files)
		{
			if (entry.Key != 0L && entry.Value.m_publishState == 3 && entry.Value.m_tags == type)
			{
				int size, total;
				// If the progress query fails, size and total are both set to 1, so the item
				// counts as fully downloaded. Otherwise total 0 or size below total leaves it out.
				if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(entry.Value.m_handle, out size, out total))
				{
					size=1;
					total=1;
				}
				if (total != 0 && size == total)
					outFiles.Add(":"+entry.Key+":"+entry.Value.m_name);
			}
		}

		files=Singleton<SteamManager>.instance.SubscriptedFiles;
		foreach (KeyValuePair<ulong, SteamManager.WorkshopFile> entry in files)
		{
			if (entry.Key != 0L && entry.Value.m_publishState == 3 && entry.Value.m_tags == type)
			{
				int size, total;
				if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(entry.Value.m_handle, out size, out total))
				{
					size=1;
					total=1;
				}
				if (total != 0 && size == total)
					outFiles.Add(":"+entry.Key+":"+entry.Value.m_name);
			}
		}

		return outFiles.ToArray();
	}

	/// <summary>
	/// Returns null when nothing matches or an exception is logged. For ":id:..." names, published
	/// items are tried before subscribed ones with the same checks as GetWorkshopFiles, and maxSize
	/// caps the download buffer.
	/// </summary>
	public CloudStream ReadFile(string filename, int maxSize)
	{
		Initialize();

		try
		{
			if (filename.StartsWith(":"))
			{
				string[] parts=filename.Split(new char[]{':'});
				if (parts.Length < 2)
					return null;

				ulong fileid;
				if (!ulong.TryParse(parts[1], out fileid))
					return null;

				SteamManager.WorkshopFile file;
				if (Singleton<SteamManager>.instance.PublishedFiles.TryGetValue(fileid, out file)
							&& file.m_publishState == 3)
				{
					int size, total;
					if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(file.m_handle, out size, out total))
					{
						size=1;
						total=1;
					}
					if (total != 0 && size == total)
						return new CloudStream(file.m_handle, maxSize);
				}

				if (Singleton<SteamManager>.instance.SubscriptedFiles.TryGetValue(fileid, out file)
							&& file.m_publishState == 3)
				{
					int size, total;
					if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(file.m_handle, out size, out total))
					{
						size=1;
						total=1;
					}
					if (total != 0 && size == total)
						return new CloudStream(file.m_handle, maxSize);
				}

				return null;
			}
			else
			{
				// For plain paths the cloud copy wins over a local file at the same path. The
				// cloud stream can still fall back to the local file if part0 cannot be read.
				if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/"))
				{
					string filename2=filename.Substring(Application.persistentDataPath.Length);
					if (m_files.ContainsKey(filename2))
						return new CloudStream(filename, true, false, false);
				}

				if (File.Exists(filename))
					return new CloudStream(filename, false, false, false);
			}
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, "ReadFile failed: "+e.Message+"\n"+e.StackTrace);
		}

		return null;
	}

	/// <summary>
	/// Copies a file into a single cloud blob under targetname and shares it. Both paths must start
	/// with persistentDataPath plus a separator; otherwise Substring throws, the error is logged
	/// and false is returned.
	/// </summary>
	public bool ShareFile(string filename, string targetname)
	{
		Initialize();
		var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

		try
		{
			byte[] data=null;
			if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/"))
			{
				string filename2=filename.Substring(Application.persistentDataPath.Length);
				if (m_files.ContainsKey(filename2))
				{
					string tmpFilename=EscapeString(filename.Substring(Application.persistentDataPath.Length + 1));

					int parts=m_files[filename2];

					// The part sizes are summed first so one buffer can hold all parts, which are
					// then appended in index order.
					int size=0;
					for (int i=0; i<parts; ++i)
						size+=iCloud.GetSize(tmpFilename + "-part" + i);

					data=new byte[size];
					size=0;

					for (int i=0; i<parts; ++i)
					{
						int partSize=iCloud.GetSize(tmpFilename + "-part" + i);
						byte[] partData=new byte[partSize];
						iCloud.Read(tmpFilename + "-part" + i, partData);
						for (int j=0; j<partSize; ++j)
							data[size++]=partData[j];
					}
				}
			}

			if (data == null && File.Exists(filename))
			{
				Stream file=new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
				if (file != null)
				{
					data=new byte[file.Length];
					file.Read(data, 0, data.Length);
					file.Close();
				}
			}

			if (data != null)
			{
				string tmpFilename=EscapeString(targetname.Substring(Application.persistentDataPath.Length + 1));

				EnsureSpaceToWrite();

				if (!iCloud.Write(tmpFilename, data))
					return false;

				m_files[tmpFilename]=0;

				iCloud.Share(tmpFilename);

				return true;
			}
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, "ShareFile failed: "+e.Message+"\n"+e.StackTrace);
		}

		return false;
	}

	/// <summary>
	/// Returns true once the publish request is issued without an exception. The file and preview
	/// must lie under persistentDataPath, and type becomes the only tag.
	/// </summary>
	public bool PublishFile(string filename, string previewname, string title, string description, RemoteStoragePublishedFileVisibility visibility, string type)
	{
		Initialize();
		var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

		try
		{
			List<string> tags=new List<string>();
			tags.Add(type);

			string tmpFilename=EscapeString(filename.Substring(Application.persistentDataPath.Length + 1));
			string tmpPreviewname=EscapeString(previewname.Substring(Application.persistentDataPath.Length + 1));
			iCloud.PublishWorkshopFile(tmpFilename, tmpPreviewname, Singleton<SteamManager>.instance.SteamInterface.AppID, title, description, visibility, tags, WorkshopFileType.Community);

			return true;
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, "PublishFile failed: "+e.Message+"\n"+e.StackTrace);
		}

		return false;
	}

	public bool UpdatePublishedFile(ulong id, string filename, string previewname, string title, string description, RemoteStoragePublishedFileVisibility visibility)
	{
		Initialize();
		var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

		try
		{
			string tmpFilename=EscapeString(filename.Substring(Application.persistentDataPath.Length + 1));
			string tmpPreviewname=EscapeString(previewname.Substring(Application.persistentDataPath.Length + 1));
			// The setters run in a fixed order, and the first one that fails returns false before
			// CommitPublishedFileUpdate, so nothing is committed.
			var handle=iCloud.CreatePublishedFileUpdateRequest(new PublishedFileId(id));
			if (!iCloud.UpdatePublishedFileFile(handle, tmpFilename))
				return false;
			if (!iCloud.UpdatePublishedFilePreviewFile(handle, tmpPreviewname))
				return false;
			if (!iCloud.UpdatePublishedFileTitle(handle, title))
				return false;
			if (!iCloud.UpdatePublishedFileDescription(handle, description))
				return false;
			if (!iCloud.UpdatePublishedFileVisibility(handle, visibility))
				return false;
			iCloud.CommitPublishedFileUpdate(handle);

			return true;
		}
		catch (Exception e)
		{
			AllaNia.Error(LogLevel.Core, "PublishFile failed: "+e.Message+"\n"+e.StackTrace);
		}

		return false;
	}

	/// <summary>
	/// Does nothing if the quota query fails or at least 100*1024*1024 bytes are free. Otherwise it
	/// forgets every part of multi-part files whose part0 is still persisted, checking the quota
	/// again after each file and stopping once enough space is free. Files with fewer than two
	/// parts are never touched.
	/// </summary>
	void EnsureSpaceToWrite()
	{
		var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

		int total;
		int available;
		if (!iCloud.GetQuota(out total, out available))
			return;

		if (available >= 100*1024*1024)
			return;

		foreach (var pair in m_files)
		{
			if (pair.Value >= 2)
			{
				string tmpFilename=EscapeString(pair.Key.Substring(1));

				if (!iCloud.Persisted(tmpFilename + "-part" + 0))
					continue;

				for (int i=pair.Value-1; i>=0; --i)
					iCloud.Forget(tmpFilename + "-part" + i);

				if (!iCloud.GetQuota(out total, out available))
					return;

				if (available >= 100*1024*1024)
					return;
			}
		}
	}

	/// <summary>
	/// A cloud stream is used only when Steam started, the path is under persistentDataPath and
	/// cloud is requested. Both kinds write to filename + ".tmp" and commit when the stream is
	/// closed.
	/// </summary>
	public CloudStream WriteFile(string filename, bool cloud)
	{
		Initialize();

		if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/") && cloud)
		{
			EnsureSpaceToWrite();
			return new CloudStream(filename, /*cloud:*/true, true, false);
		}

		return new CloudStream(filename, /*cloud:*/false, true, false);
	}

	/// <summary>
	/// Expects filename + ".tmp" to be written already. Passing tmpFileWritten opens no stream, so
	/// Close just commits the temporary file: it uploads it as a single part0 when the cloud is
	/// used, and moves it over filename in either case.
	/// </summary>
	public void FinishTemporaryFile(string filename)
	{
		Initialize();

		CloudStream stream;
		if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/"))
		{
			EnsureSpaceToWrite();
			stream=new CloudStream(filename, /*cloud:*/true, true, true);
		}
		else
			stream=new CloudStream(filename, /*cloud:*/false, true, true);
		stream.Close();
	}

	/// <summary>
	/// Uses the same order of lookups as ReadFile: published Workshop items, then subscribed ones,
	/// then the cloud listing, then local disk.
	/// </summary>
	public bool FileExists(string filename)
	{
		Initialize();

		if (filename.StartsWith(":"))
		{
			string[] parts=filename.Split(new char[]{':'});
			if (parts.Length < 2)
				return false;

			ulong fileid;
			if (!ulong.TryParse(parts[1], out fileid))
				return false;

			SteamManager.WorkshopFile file;
			if (Singleton<SteamManager>.instance.PublishedFiles.TryGetValue(fileid, out file)
						&& file.m_publishState == 3)
			{
				int size, total;
				if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(file.m_handle, out size, out total))
				{
					size=1;
					total=1;
				}
				if (total != 0 && size == total)
					return true;
			}

			if (Singleton<SteamManager>.instance.SubscriptedFiles.TryGetValue(fileid, out file)
						&& file.m_publishState == 3)
			{
				int size, total;
				if (!Singleton<SteamManager>.instance.SteamInterface.Cloud.GetUGCDownloadProgress(file.m_handle, out size, out total))
				{
					size=1;
					total=1;
				}
				if (total != 0 && size == total)
					return true;
			}

			return false;
		}
		else
		{
			if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/"))
			{
				string filename2=filename.Substring(Application.persistentDataPath.Length);
				if (m_files.ContainsKey(filename2))
					return true;
			}

			if (File.Exists(filename))
				return true;
		}

		return false;
	}

	/// <summary>
	/// Removes both the cloud parts and the local file, and returns false in every case.
	/// </summary>
	public bool DeleteFile(string filename)
	{
		Initialize();

		if (m_files != null && filename.StartsWith(Application.persistentDataPath+"/"))
		{
			string filename2=filename.Substring(Application.persistentDataPath.Length);
			int parts;
			if (CloudManager.instance.m_files.TryGetValue(filename2, out parts))
			{
				var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;
				string tmpFilename=EscapeString(filename.Substring(Application.persistentDataPath.Length + 1));
				for (int i=parts-1; i>=0; --i)
					iCloud.Delete(tmpFilename + "-part" + i);
				CloudManager.instance.m_files.Remove(filename2);
			}
		}

		if (File.Exists(filename))
			File.Delete(filename);

		return false;
	}

	/// <summary>
	/// If SteamManager reports failure, m_files stays null and all methods fall back to local
	/// files. Escaped names never contain '-', so text before the first '-' is the storage name and
	/// each part found adds one to its count. Names with the "_workshop%002f" prefix are deleted
	/// from the cloud and not listed.
	/// </summary>
	void Initialize()
	{
		if (m_initialized)
			return;
		m_initialized=true;

		if (!Singleton<SteamManager>.instance.Failed)
		{
			m_files=new Dictionary<string, int>();
			var iCloud=Singleton<SteamManager>.instance.SteamInterface.Cloud;

			int fileCount=iCloud.GetFileCount();
			for (int i=fileCount - 1; i>=0; --i)
			{
				int fileSize;
				string filename=iCloud.GetFileNameAndSize(i, out fileSize);
				if (filename.StartsWith("_workshop%002f"))
				{
					iCloud.Delete(filename);
					continue;
				}

				int index=filename.IndexOf("-");
				if (index != -1)
					filename=filename.Substring(0, index);

				filename="/"+UnescapeString(filename);

				int count;
				if (m_files.TryGetValue(filename, out count))
					m_files[filename]=count+1;
				else
					m_files.Add(filename, 1);
			}
		}
	}

	/// <summary>
	/// Builds a name from lowercase letters, digits and '.' only. An uppercase letter becomes '_'
	/// plus its lowercase form, and any other char becomes '%' plus four lowercase hex digits, e.g.
	/// "My file" becomes "_my%0020file". The buffer is five times the input length because that is
	/// the longest output per input char.
	/// </summary>
	public static string EscapeString(string src)
	{
		int srcLength=src.Length;
		int i=0;
		char[] dest=new char[srcLength*5];
		int destLength=0;
		while (i < srcLength)
		{
			char c=src[i++];
			if ((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '.')
				dest[destLength++]=c;
			else if (c >= 'A' && c <= 'Z')
			{
				dest[destLength++]='_';
				dest[destLength++]=(char) (c-'A'+'a');
			}
			else
			{
				dest[destLength++]='%';
				int a=(c >> 12) & 0xf;
				dest[destLength++]=(char) (a < 10 ? ('0'+a) : ('a'+a-10));
				a=(c >> 8) & 0xf;
				dest[destLength++]=(char) (a < 10 ? ('0'+a) : ('a'+a-10));
				a=(c >> 4) & 0xf;
				dest[destLength++]=(char) (a < 10 ? ('0'+a) : ('a'+a-10));
				a=c & 0xf;
				dest[destLength++]=(char) (a < 10 ? ('0'+a) : ('a'+a-10));
			}
		}
		return new string(dest, 0, destLength);
	}

	/// <summary>
	/// Reverses EscapeString. "%" followed by four hex digits becomes one char; a '%' with fewer
	/// than four chars after it is copied as is. '_' uppercases the next char by shifting it from
	/// 'a' to 'A', so "_my%0020file" gives "My file".
	/// </summary>
	public static string UnescapeString(string src)
	{
		int srcLength=src.Length;
		int i=0;
		char[] dest=new char[srcLength];
		int destLength=0;
		while (i < srcLength)
		{
			char c=src[i++];
			if (c == '%' && i+4 <= srcLength)
			{
				int a=0;
				c=src[i++];
				if (c >= '0' && c <= '9')
					a |= (c-'0') << 12;
				if (c >= 'a' && c <= 'f')
					a |= (c-'a'+10) << 12;
				c=src[i++];
				if (c >= '0' && c <= '9')
					a |= (c-'0') << 8;
				if (c >= 'a' && c <= 'f')
					a |= (c-'a'+10) << 8;
				c=src[i++];
				if (c >= '0' && c <= '9')
					a |= (c-'0') << 4;
				if (c >= 'a' && c <= 'f')
					a |= (c-'a'+10) << 4;
				c=src[i++];
				if (c >= '0' && c <= '9')
					a |= (c-'0');
				if (c >= 'a' && c <= 'f')
					a |= (c-'a'+10);

				dest[destLength++]=(char) a;
			}
			else if (c == '_')
			{
				c=src[i++];
				dest[destLength++]=(char) (c-'a'+'A');
			}
			else
				dest[destLength++]=c;
		}
		return new string(dest, 0, destLength);
	}
}
