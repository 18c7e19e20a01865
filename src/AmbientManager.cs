/*
 * Sets the volume of looping ambience sources and of two crossfading music sources each frame,
 * based on what surrounds the camera. Update sums area weights from the division grid around the
 * camera and reads the camera's height above terrain, turning them into a target level for each
 * ambience source. SetVolume then eases each source toward its target, pausing or playing it as
 * needed. Music alternates between the two sources, each given a random clip from RandomClip.
 * Clips are loaded in Awake or when music changes, and destroyed when replaced or in OnDestroy.
 */
using UnityEngine;

public class AmbientManager : MonoBehaviour
{
    public AudioSource m_suburbanClose;
    public AudioSource m_suburbanDistant;
    public AudioSource m_industrial;
    public AudioSource m_countryside;
    public AudioSource m_water;
    public AudioSource m_underground;
    public AudioSource m_clouds;

    public AudioSource m_musicSource1;
    public AudioSource m_musicSource2;

    /// <summary>
    /// Each non-default value is a byte index into a division's packed m_areaType.
    /// </summary>
    public enum AreaType
    {
        Default = -1,
        Urban = 0,
        Industrial = 1,
        Water = 2,
    };

    private GameState m_gameState;
    private Camera m_mainCamera;
    private CameraController m_cameraController;

    /// <summary>
    /// Each Max is replaced in Awake by the source's preset volume; each Volume holds the current
    /// fade level from 0 to 1 that SetVolume moves.
    /// </summary>
    private float m_suburbanCloseMax = 1.0f;
    private float m_suburbanCloseVolume;
    
    private float m_suburbanDistantMax = 1.0f;
    private float m_suburbanDistantVolume;
    
    private float m_industrialMax = 1.0f;
    private float m_industrialVolume;
    
    private float m_countrysideMax = 1.0f;
    private float m_countrysideVolume;
    
    private float m_waterMax = 1.0f;
    private float m_waterVolume;
    
    private float m_undergroundMax = 1.0f;
    private float m_undergroundVolume;
    
    private float m_cloudsMax = 1.0f;
    private float m_cloudsVolume;

    private AudioDataStore.AudioType m_musicType;
    /// <summary>
    /// -1 until music is first chosen, then 1 or 2 for the source fading in.
    /// </summary>
    private int m_musicSource = -1;
    private float m_musicVolume1;
    private float m_musicVolume2;

    /// <summary>
    /// Name of the last picked track, which is left out of the next random pick.
    /// </summary>
    private string m_wasMusic;

	void Awake()
	{
	    m_gameState = GetComponent<GameState>();
        m_mainCamera = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<Camera>();
        m_cameraController = m_mainCamera.GetComponent<CameraController>();
        
        // Assign clips
        m_suburbanClose.clip = DataStoreManager.GetAudioInfo("suburban-close").LoadClip();
	    m_suburbanDistant.clip = DataStoreManager.GetAudioInfo("suburban-distant").LoadClip();
        m_industrial.clip = DataStoreManager.GetAudioInfo("industrial-close").LoadClip();
        m_countryside.clip = DataStoreManager.GetAudioInfo("countryside-close").LoadClip();
        m_water.clip = DataStoreManager.GetAudioInfo("water-close").LoadClip();
        m_underground.clip = DataStoreManager.GetAudioInfo("underground-close").LoadClip();
        m_clouds.clip = DataStoreManager.GetAudioInfo("clouds-distant").LoadClip();
        
        // Preset source volumes become ceilings; they must be read here because SetVolume later
        // overwrites source.volume.
        m_suburbanCloseMax = m_suburbanClose.volume;
        m_suburbanDistantMax = m_suburbanDistant.volume;
        m_industrialMax = m_industrial.volume;
        m_countrysideMax = m_countryside.volume;
        m_waterMax = m_water.volume;
        m_undergroundMax = m_underground.volume;
        m_cloudsMax = m_clouds.volume;
	}

    void OnDestroy()
    {
        DestroyClip(m_suburbanClose);
        DestroyClip(m_suburbanDistant);
        DestroyClip(m_industrial);
        DestroyClip(m_countryside);
        DestroyClip(m_water);
        DestroyClip(m_underground);
        DestroyClip(m_clouds);
        DestroyClip(m_musicSource1);
        DestroyClip(m_musicSource2);
    }

    /// <summary>
    /// The clip is detached from the source before it is destroyed.
    /// </summary>
    void DestroyClip(AudioSource source)
    {
        if(source != null)
        {
            AudioClip clip = source.clip;
            source.clip = null;
            if(clip != null)
            {
                Destroy(clip);
            }
        }
    }

	void Update()
	{
	    if(!m_gameState.m_gameStarted) return;
	    if(m_gameState.m_objectManager.m_divisions == null) return;

	    Vector3 position = m_mainCamera.transform.position;
	    FixedVector3D cameraPosition = (FixedVector3D)position;
	    // Height above ground, with the terrain floor taken as no lower than 0.
	    float cameraHeight = position.y - Mathf.Max(0, m_gameState.m_terrainManager.SampleFinalHeight(position));

	    // The sampled half-size grows with height: at 100 units above ground it is 128 + 50 = 178,
	    // converted to fixed point.
	    int areaSize = FixedMath.FloatToFixed(128.0f + cameraHeight * 0.5f);

	    // Cell indices are clamped to the 0 to 127 range of the division grid.
	    int beginX = Mathf.Max(((cameraPosition.x - areaSize + 4194304) >> 16), 0);
	    int beginZ = Mathf.Max(((cameraPosition.z - areaSize + 4194304) >> 16), 0);
	    int endX = Mathf.Min(((cameraPosition.x + areaSize + 4194304) >> 16), 127);
	    int endZ = Mathf.Min(((cameraPosition.z + areaSize + 4194304) >> 16), 127);

	    int divs = 0;
	    int urban = 0;
	    int industrial = 0;
	    int water = 0;
	    int undef = 0;
	    for(int x = beginX; x <= endX; x++)
	    {
	        for(int z = beginZ; z <= endZ; z++)
	        {
	            int areaType = m_gameState.m_objectManager.m_divisions[x, z].m_areaType;
	            divs++;
	            // Each byte of m_areaType is a weight: byte 0 urban, byte 1 industrial, byte 2
	            // water, and the top byte undefined.
	            urban += (areaType>>(8*(int)AmbientManager.AreaType.Urban)) & 0xFF;
	            industrial += (areaType>>(8*(int)AmbientManager.AreaType.Industrial)) & 0xFF;
	            water += (areaType>>(8*(int)AmbientManager.AreaType.Water)) & 0xFF;
	            undef += (areaType>>24) & 0xFF;
	        }
	    }

	    // For example, 9 cells with weights summing to 90 give 2 / 100 = 0.02, and an urban weight
	    // of 60 gives 60 × 0.02 − 0.25 = 0.95 below.
	    float divInverse = 2.0f / (divs + (urban+industrial+water+undef) + 1);

	    // overHeight is 1 up to 40 units and 0 from 240 units. Each later band is capped by what
	    // the previous band leaves below 1.
	    float overHeight = Mathf.Clamp(1.2f - cameraHeight * 0.005f, 0.0f, 1.0f);
	    float overMedHeight = Mathf.Clamp(1.1f - Mathf.Sqrt(cameraHeight) * 0.025f, 0.0f, 1.0f - overHeight);
	    float overLowHeight = Mathf.Clamp(cameraHeight * 0.0005f - 0.25f, 0.0f, 1.0f - overMedHeight);
	    // In underground mode the surface amounts below are clamped to 0.
	    float highLowHeight = (m_cameraController.undergroundMode) ? 1.0f : 0.0f;

	    float urbanAmount = Mathf.Clamp((urban) * divInverse - 0.25f, 0.0f, 1.0f - highLowHeight);
	    float industrialAmount = Mathf.Clamp((industrial) * divInverse - 0.25f, 0.0f, 1.0f - highLowHeight);
	    float waterAmount = Mathf.Clamp((water) * divInverse - 0.25f, 0.0f, 1.0f - highLowHeight);
	    float undefAmount = Mathf.Clamp(1.0f - urbanAmount - industrialAmount - waterAmount, 0.0f, 1.0f - highLowHeight);

	    float medLowHeight1 = (m_cameraController.undergroundMode) ? 1.0f : 0.0f;

	    float urbanIndHeightOff = Mathf.Clamp((urban + industrial) * divInverse, 0.0f, 1.0f - medLowHeight1);
	    float unerbanIndHeightOn = Mathf.Clamp(1.0f - urbanIndHeightOff, 0.0f, 1.0f - medLowHeight1);

	    // Ambience is scaled by 4; SetVolume caps the final volume at 1.
	    float vol = SettingsManager.ambienceVolume * 4.0f;

	    SetVolume(m_suburbanClose, urbanAmount * overHeight, m_suburbanCloseMax * vol, 1.0f, ref m_suburbanCloseVolume);
	    SetVolume(m_industrial, industrialAmount * overHeight, m_industrialMax * vol, 1.0f, ref m_industrialVolume);
	    SetVolume(m_water, waterAmount * overHeight, m_waterMax * vol, 1.0f, ref m_waterVolume);
	    SetVolume(m_underground, highLowHeight * overHeight + medLowHeight1 * overMedHeight, m_undergroundMax * vol, 1.0f, ref m_undergroundVolume);
	    SetVolume(m_suburbanDistant, urbanIndHeightOff * overMedHeight, m_suburbanDistantMax * vol, 1.0f, ref m_suburbanDistantVolume);
	    SetVolume(m_countryside, undefAmount * overHeight, m_countrysideMax * vol, 1.0f, ref m_countrysideVolume);
	    SetVolume(m_clouds, overLowHeight + unerbanIndHeightOn * overMedHeight, m_cloudsMax * vol, 1.0f, ref m_cloudsVolume);

	    if(SettingsManager.playIngameMusic)
	    {
	        int hours = m_gameState.m_simulationTime.TimeOfDay.Hours;
	        // Day music plays from 05:00 through 20:59.
	        AudioDataStore.AudioType type = (hours >= 5 && hours < 21) ? AudioDataStore.AudioType.DayMusic : AudioDataStore.AudioType.NightMusic;

	        bool changeMusic = type != m_musicType;

	        AudioSource activeSource = (m_musicSource == 1) ? m_musicSource1 : m_musicSource2;
	        // A track within 5.1 seconds of its end also triggers a switch.
	        if(m_musicSource != -1 && activeSource.clip != null && activeSource.time >= activeSource.clip.length - 5.1f)
	        {
	            changeMusic = true;
	        }

	        if(changeMusic)
	        {
	            // A switch happens only while a source is idle, that is, paused after fading out
	            // or never played; otherwise it is retried next frame, because m_musicType is
	            // still unchanged.
	            if(!m_musicSource1.isPlaying || !m_musicSource2.isPlaying)
	            {
	                m_musicType = type;
	                // Source 1 is preferred when both are idle.
	                m_musicSource = (!m_musicSource1.isPlaying) ? 1 : 2;

	                AudioSource source = (m_musicSource == 1) ? m_musicSource1 : m_musicSource2;
	                // The idle source's previous clip is destroyed before the new one is loaded.
	                if(source.clip != null)
	                {
	                    source.Stop();

	                    AudioClip clip = source.clip;
	                    source.clip = null;
	                    Destroy(clip);
	                }

	                source.clip = RandomClip(type);
	            }
	        }

	        if(m_musicSource1.clip != null)
	        {
	            // At 0.2 per second a full fade from 1 to 0 takes 5 seconds, within the 5.1
	            // seconds left when a switch is triggered near a track's end.
	            SetVolume(m_musicSource1, (m_musicSource == 1) ? 1.0f : 0.0f, SettingsManager.musicVolume, 0.2f, ref m_musicVolume1);
	        }
	        if(m_musicSource2.clip != null)
	        {
	            SetVolume(m_musicSource2, (m_musicSource == 2) ? 1.0f : 0.0f, SettingsManager.musicVolume, 0.2f, ref m_musicVolume2);
	        }
	    }
	    else
	    {
	        // Disable music
	        if(m_musicSource1.clip != null)
	        {
	            // With music off, both sources fade out at 1 per second and are paused once
	            // silent.
	            SetVolume(m_musicSource1, 0.0f, SettingsManager.musicVolume, 1.0f, ref m_musicVolume1);
	        }
	        if(m_musicSource2.clip != null)
	        {
	            SetVolume(m_musicSource2, 0.0f, SettingsManager.musicVolume, 1.0f, ref m_musicVolume2);
	        }
	    }
	}

    /// <summary>
    /// Two passes over the same filter: the first counts matching tracks and the second walks to a
    /// random one of them.
    /// </summary>
    AudioClip RandomClip(AudioDataStore.AudioType type)
    {
        int count = 0;
        AudioDataStore[] stores = DataStoreManager.audioDataStores;

        foreach(AudioDataStore store in stores)
        {
            foreach(AudioDataStore.AudioInfo info in store.m_audioInfo)
            {
                if(info.m_type == type && info.m_name != m_wasMusic)
                {
                    count++;
                }
            }
        }

        if(count == 0)
        {
            // With no candidates, clearing the last name lets a lone track be picked again on the
            // next call.
            m_wasMusic = null;
            return null;
        }

        // The integer Random.Range excludes its maximum, so this picks from 1 to count inclusive.
        count = Random.Range(1, count + 1);

        foreach(AudioDataStore store in stores)
        {
            foreach(AudioDataStore.AudioInfo info in store.m_audioInfo)
            {
                if(info.m_type == type && info.m_name != m_wasMusic)
                {
                    if(--count == 0)
                    {
                        m_wasMusic = info.m_name;
                        return info.LoadClip();
                    }
                }
            }
        }

        m_wasMusic = null;
        return null;
    }

    /// <summary>
    /// Moves current toward the clamped target by at most fadeSpeed × deltaTime: from 0.5 toward 1
    /// with deltaTime 0.1 and speed 1, it becomes 0.6.
    /// </summary>
    void SetVolume(AudioSource source, float target, float max, float fadeSpeed, ref float current)
    {
        target = Mathf.Clamp(target, 0.0f, 1.0f);
        if(target < current)
        {
            current = Mathf.Max(target, current - Time.deltaTime * fadeSpeed);
        }
        else if(target > current)
        {
            current = Mathf.Min(target, current + Time.deltaTime * fadeSpeed);
        }

	    // Near silence the source is paused rather than stopped, so it resumes from the same
	    // position.
	    if(current <= 0.001f)
	    {
			if(source.isPlaying)
			{
				source.Pause();
			}
		}
		else
		{
			float finalVol = Mathf.Min(current * max, 1.0f);
			if(source.volume != finalVol)
			{
				source.volume = finalVol;
			}
			if(!source.isPlaying)
			{
				source.Play();
			}
		}
	}
}
