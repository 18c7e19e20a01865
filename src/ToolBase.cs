/*
 * Shared base for editor tools that sit beside an AssetBrowser: Awake caches sibling components
 * and the GameState, setError collects validation problems, and GetToolTip turns them into
 * localized text. setError also pushes a bitmask of the distinct error codes to the
 * ToolsController tooltip. Clear empties the error list and the hovered HUD object at the start of
 * each new creation. needRefresh is a one-shot flag that subclasses raise through m_needRefresh.
 */
using UnityEngine;

[RequireComponent(typeof(AssetBrowser))]
public abstract class ToolBase : MonoBehaviour
{
	/// <summary>
	/// Codes count up from zero for NoError, and each one is used as a bit index in the 32-bit
	/// error masks below.
	/// </summary>
	public enum ToolError
	{
		NoError = 0,
		IntersectionDistanceTooSmall, // too short segment between intersections
		RoadBendTooSharp, // must be straight
		CollisionWithAnotherObject,
		IntersectionAngleTooSmall, // too sharp angle between intersecting roads
		RoadSlopeTooSteep, // too steep slope
		NotEnoughMoney,
		RoadIsEmpty, // road doesn't contain any segments
		CannotBulldozeJunction, // junction segment
		TooManyExitLanes,
		RoadTooLong,
		CannotBuildStopHere,
		PathNotFound, // path couldn't be found on road network graph
		CannotBuildTramTrackHere,
		CannotBulldozeThisRoad, // bridge, deep parking
		StartFromDepot,
		StopAlreadyOnLine,
		WrongDepot,
		NotEnoughStops,
		LineAlreadyCompleted,
		WrongVehicleType,
		CannotBulldozeNotOwned,
		CannotBuildToWater,
		CannotBuildTrolleyWiresHere,
		CannotBuildDepotHere,
		CannotUpgradeStop, // building "newer" version of stop would destroy other stops
		CannotUpgradeDepot,
		CannotBulldozeNonEmptyDepot,
	};

	/// <summary>
	/// One reported problem: the two objects involved, the error code and the world position where
	/// it was found.
	/// </summary>
	public struct ErrorData
	{
		public ErrorData( ObjectData a, ObjectData b, ToolError code, Vector3 pos ) { m_a = a; m_b = b; m_code = code; m_pos = pos; }
		public ObjectData m_a;
		public ObjectData m_b;
		public ToolError m_code;
		public Vector3 m_pos;
	};

	protected AssetBrowser m_assetBrowser;
	protected GameState m_gameState;

	[System.NonSerialized]
	public int m_errorCount;
	[System.NonSerialized]
	public ErrorData[] m_errors;

	public string m_toolNameID;
	public Texture m_icon;

	protected bool m_needRefresh;
	
	HudObject m_hoverHudObject;
	protected ToolsController m_toolsController;

	public virtual bool showPreview {
		get { return false; }
	}

	/// <summary>
	/// Read-and-clear: returns true once after m_needRefresh is set, then false until it is set
	/// again.
	/// </summary>
	public bool needRefresh {
		get {
			if( m_needRefresh ) {
				m_needRefresh = false;
				return true;
			}
			return false;
		}
	}

	protected virtual void Awake()
	{
		m_assetBrowser = GetComponent<AssetBrowser>();
		m_toolsController = GetComponent<ToolsController>();
		m_gameState = GameObject.FindGameObjectWithTag ("GameState").GetComponent<GameState>();
	}

	public void Start()
	{
	}

	public virtual void OnBackgroundGUI()
	{
	}

	public virtual void OnToolGUI()
	{
	}

	public virtual void RefreshAssetBrowser()
	{
		m_assetBrowser.ClearDataStores();
	}

	// called on the start of new creation
	public virtual void Clear()
	{
		m_errorCount = 0;
		if( m_errors != null ) {
			// this prevents unity from destroying the arrayed objects (not only their references), whose classes
			// derive from UnityEngine.Object, when the array is destroyed or changes size
			for( int i=0; i<m_errors.Length; i++ ) {
				m_errors[i].m_a = null;
				m_errors[i].m_b = null;
			}
		}
		SetHoverHudObject( null );
	}

	/// <summary>
	/// Does nothing when the object is already hovered; otherwise sends OnHover(false) to the old
	/// object before OnHover(true) to the new one, and objects without that method are ignored.
	/// </summary>
	protected void SetHoverHudObject(HudObject hudObject)
	{
		if( hudObject != m_hoverHudObject ) {
			// do housekeeping for HUD object highlighting
			if( m_hoverHudObject != null ) {
				m_hoverHudObject.SendMessage( "OnHover", false, SendMessageOptions.DontRequireReceiver );
			}
			m_hoverHudObject = hudObject;
			if( m_hoverHudObject != null ) {
				m_hoverHudObject.SendMessage( "OnHover", true, SendMessageOptions.DontRequireReceiver );
			}
		}
	}

	/// <summary>
	/// NoError empties the list and sets the tooltip value to zero. Any other code is appended
	/// unless an entry with the same pair and code already exists, in which case it returns before
	/// touching the tooltip. The array gets 32 slots on first use; once it is full, new entries are
	/// dropped but their code still enters the mask. Example: existing codes 1 and 6 plus new code
	/// 3 give mask 2|64|8 = 74, and the tooltip receives -74.
	/// </summary>
	protected void setError(ObjectData a, ObjectData b, ToolError error, Vector3 pos)
	{
		if( error == ToolError.NoError ) {
			m_errorCount = 0;
			if( m_errors != null ) {
				for( int i=0; i<m_errors.Length; i++ ) {
					m_errors[i].m_a = null;
					m_errors[i].m_b = null;
				}
			}
			if(m_toolsController.m_tooltip != null)
				m_toolsController.m_tooltip.SetLong2 (0);
		}
		else {
			uint mask = (uint)(1<<(int)error);
			for( int i=0; i<m_errorCount; i++ ) {
				if( m_errors[i].m_a == a && m_errors[i].m_b == b && m_errors[i].m_code == error ) {
					return;
				}
				mask |= (uint)(1 << ((int)m_errors[i].m_code & 31));
			}

			if( m_errors == null ) {
				m_errors = new ErrorData[32];
			}
			if( m_errorCount < m_errors.Length ) {
				m_errors[m_errorCount++] = new ErrorData( a, b, error, pos );
			}

			if(m_toolsController.m_tooltip != null)
				m_toolsController.m_tooltip.SetLong2 (-mask);
		}
	}
	
	/// <summary>
	/// Builds one line per distinct error code in list order from localized keys such as
	/// GUI_ERROR_NotEnoughMoney, with the tag only before the first line. Returns null when no
	/// errors are recorded; the arguments are not read here.
	/// </summary>
	public virtual string GetToolTip( object o, Material icon )
	{
		uint mask = 0;
		string tip = null;
		for( int i=0; i<m_errorCount; i++ ) {
			if( (mask & (1<<(int)m_errors[i].m_code)) != 0 ) {
				continue;
			}
			mask |= 1u << ((int)m_errors[i].m_code&31);
			if( tip == null ) {
				tip = "[FF3030]" + Locale.Get( "GUI_ERROR_" + m_errors[i].m_code.ToString() );
			}
			else {
				tip = tip + "\n" + Locale.Get( "GUI_ERROR_" + m_errors[i].m_code.ToString() );
			}
		}
		
		return tip;
	}
}
