/*
 * Runs a loading sequence kept in SessionData.m_loadingState, moving one step per frame or once a
 * condition holds. The m_people texture is moved along as the progress marker. State 0 waits for
 * bundles and state 1 requests the three groups. States 2 and 4 map bundle and scene progress onto
 * 0–0.6 and 0.6–0.7, and state 3 starts the additive scene load. Later states creep forward, and
 * state 19 releases the Awake materials and destroys m_sceneRoot.
 */
using UnityEngine;

public class LoadingBar : MonoBehaviour
{
	public UITexture m_background;

	public UITexture m_foreground;

	public UITexture m_people;

	public UILabel m_label;

	public GameObject[] m_sceneRoot;

	public UISprite m_loadingBar;

	private AsyncOperation m_asyncOp;

	private void Awake()
	{
		m_background.material = (Material)Resources.Load("Loading/Background");
		m_foreground.material = (Material)Resources.Load("Loading/Foreground");
		m_people.material = (Material)Resources.Load("Loading/People");
		m_label.text = Locale.Get("MENU_LOADING_LABEL");
	}

	private void Unload()
	{
		Material material = m_background.material;
		Material material2 = m_foreground.material;
		Material material3 = m_people.material;
		m_background.material = null;
		m_foreground.material = null;
		m_people.material = null;
		Resources.UnloadAsset(material);
		Resources.UnloadAsset(material2);
		Resources.UnloadAsset(material3);
		GameObject[] sceneRoot = m_sceneRoot;
		foreach (GameObject obj in sceneRoot)
		{
			UnityEngine.Object.Destroy(obj);
		}
	}

	private void Update()
	{
		switch (SessionData.m_loadingState)
		{
		case 0:
			SetPosition(0f);
			if (BundlesManager.Complete)
			{
				SessionData.m_loadingState++;
			}
			break;
		case 1:
			BundlesManager.SetGroups(new string[3] { "Global", "Game", "Default" }, true);
			SessionData.m_loadingState++;
			break;
		case 2:
			SetPosition(BundlesManager.Progress * 0.6f);
			if (BundlesManager.Complete)
			{
				SessionData.m_loadingState++;
			}
			break;
		case 3:
			m_asyncOp = Application.LoadLevelAdditiveAsync((!SessionData.m_editorMode) ? "Game" : "Editor");
			SessionData.m_loadingState++;
			break;
		case 4:
			SetPosition(0.6f + m_asyncOp.progress * 0.1f);
			if (m_asyncOp.isDone)
			{
				Resources.UnloadUnusedAssets();
				SessionData.m_loadingState++;
			}
			break;
		case 19:
			SetPosition(1f);
			Unload();
			SessionData.m_loadingState = 20;
			break;
		default:
			// States 5 to 18 each add 0.02 of progress, so state 18 shows 0.96 before state 19
			// jumps to 1.
			SetPosition(0.7f + (float)(SessionData.m_loadingState - 5) * 0.020000001f);
			SessionData.m_loadingState++;
			break;
		}
	}

	private void SetPosition(float pos)
	{
		float num = -0.29f;
		float num2 = 0.44f;
		// The bar maps 0–1 onto x from -0.29 to 0.44 and snaps to steps of 0.05. Example: 0.6
		// gives -0.29 + 0.73 × 0.6 = 0.148, times 20 is 2.96, which rounds to 3, so x is 0.15.
		pos = Mathf.Round(Mathf.Lerp(num, num2, pos) * 20f) * 0.05f;
		m_people.transform.localPosition = new Vector3(pos, m_people.transform.localPosition.y, m_people.transform.localPosition.z);
	}
}
