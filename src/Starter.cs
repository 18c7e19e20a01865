/*
 * Start-up component that makes sure the save directories exist, raises the audio DSP buffer to at
 * least 2048 samples and 4 buffers once per process, and then forces the SteamManager singleton
 * into existence.
 */
using System.IO;
using UnityEngine;

public class Starter : MonoBehaviour
{
    private static int m_audioBufferCount = 0;
    private static int m_audioBufferLength = 0;

    private void Awake()
    {
        // CreateDirectory does nothing for folders that already exist, so this is harmless on
        // every launch.
        Directory.CreateDirectory(Application.persistentDataPath + "/Maps");
        Directory.CreateDirectory(Application.persistentDataPath + "/Saves");
        Directory.CreateDirectory(Application.persistentDataPath + "/Multiplayer");
        Directory.CreateDirectory(Application.persistentDataPath + "/Campaign");
        // The static count is 0 only before the first run, so the buffer change happens once per
        // process even if Starter awakes again.
        if (m_audioBufferCount == 0)
        {
            AudioSettings.GetDSPBufferSize(out m_audioBufferLength, out m_audioBufferCount);
            // Only raises the values. For example, 1024 samples and 2 buffers become 2048 and 4,
            // while larger settings are kept.
            m_audioBufferLength = Mathf.Max(m_audioBufferLength, 2048);
            m_audioBufferCount = Mathf.Max(m_audioBufferCount, 4);
            AudioSettings.SetDSPBufferSize(m_audioBufferLength, m_audioBufferCount);
        }
        Singleton<SteamManager>.Ensure();
    }
}
