/*
 * Plays the startup splash once the Steam manager reports ready or failed. It cross-fades the
 * background and two logos from one timer while loading the Global and Menu bundles and then the
 * main menu scene additively. m_loadingState advances in order from 0 to 4, at most one step per
 * frame. The timer is held at 5.5 s until the menu has loaded, so the splash never ends before
 * loading does.
 */
using UnityEngine;

public class IntroController : MonoBehaviour
{
    public GameObject[] m_sceneRoot;

    public UITexture m_background;
    public UITexture m_logo1;
    public UITexture m_logo2;

    public Texture2D m_cursorTexture;

    private float m_timer;
    private AsyncOperation m_asyncOp;

    private int m_loadingState;

    void Awake()
    {
        Singleton<SteamManager>.Ensure();
    }

    void Start()
    {
        m_background.color = new Color(1f, 1f, 1f, 1f);
        m_logo1.color = new Color(1f, 1f, 1f, 0f);
        m_logo2.color = new Color(1f, 1f, 1f, 0f);

        Cursor.SetCursor(m_cursorTexture, Vector2.zero, CursorMode.Auto);
    }

    void Update()
    {
        if (Singleton<SteamManager>.instance.Ready || Singleton<SteamManager>.instance.Failed)
        {
            m_timer += Time.deltaTime;

            // At 5.5 s the background alpha is (6-5.5)*4 = 2 and logo2's is min(2.5, 0.5)*4 = 2;
            // both clamp to 1, so they stay fully shown while loading continues.
            if (m_loadingState <= 2)
                m_timer = Mathf.Min(5.5f, m_timer);

            m_background.color = new Color(1f, 1f, 1f, Mathf.Clamp((6f - m_timer) * 4f, 0f, 1f));
            // Logo1 fades in over 0-0.25 s and out over 2.75-3 s. Logo2 does the same over 3-3.25
            // s and 5.75-6 s, and the background fades out over 5.75-6 s.
            m_logo1.color = new Color(1f, 1f, 1f, Mathf.Clamp(Mathf.Min(m_timer, 3f - m_timer) * 4f, 0f, 1f));
            m_logo2.color = new Color(1f, 1f, 1f, Mathf.Clamp(Mathf.Min(m_timer - 3f, 6f - m_timer) * 4f, 0f, 1f));

            // 0: loading assets
            if (m_loadingState == 0 && m_timer >= 0.5f)
            {
                m_loadingState = 1;

                BundlesManager.SetGroups(new string[] { "Global", "Menu" }, true);
            }
            // 1: waiting for the bundles
            else if (m_loadingState == 1 && BundlesManager.Complete)
            {
                m_loadingState = 2;

                MainMenu.m_mainMenuHidden = true;
                // The menu stays hidden until the level has finished loading.
                m_asyncOp = Application.LoadLevelAdditiveAsync("MainMenu");
                
            }
            // 2: waiting for the main menu
            else if (m_loadingState == 2 && m_asyncOp.isDone)
            {
                m_loadingState = 3;
                m_asyncOp = null;

                MainMenu.m_mainMenuHidden = false;
            }
            // 3 - showing the logos
            else if (m_loadingState == 3 && m_timer >= 6f)
            {
                m_loadingState = 4;

                // Once the menu has loaded and the timer reaches 6 s, the intro scene roots are
                // destroyed.
                foreach (GameObject root in m_sceneRoot)
                    Destroy(root);
            }
        }
    }
}
