/*
 * Lists named audio clips with a type, and loads each clip at runtime from a file under the game's
 * data folder.
 */
using UnityEngine;

public class AudioDataStore : DataStore
{
	public enum AudioType
	{
		Default = 0,
		DayMusic,
		NightMusic,
		Ambient,
	}

	public AudioInfo[] m_audioInfo;
	
	[System.Serializable]
	public class AudioInfo
	{	
		public string m_name;
		public AudioType m_type;

		/// <summary>
		/// Ambient clips load as unstreamed .wav files from Data/Ambient, and every other type
		/// streams an .ogg file from Data/Music. m_name is the file name without its extension.
		/// </summary>
		public AudioClip LoadClip()
		{
			if (m_type == AudioType.Ambient)
			{
				WWW www = new WWW("file://" + Application.dataPath + "/Data/Ambient/" + m_name + ".wav");
				AudioClip audioClip = www.GetAudioClip(false, false);
				return audioClip;
			}
			else
			{
                string musicPath = "file://" + Application.dataPath + "/Data/Music/" + m_name + ".ogg";

                WWW www = new WWW(musicPath);
				AudioClip audioClip = www.GetAudioClip(false, true);
				return audioClip;
			}
		}
    }
}
