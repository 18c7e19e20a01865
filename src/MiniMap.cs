using UnityEngine;

/// <summary>
/// The minimap on the side panel, as the side panel and the zone tool refer to it; its view and
/// input are MiniMapArea's, its picture MinimapRenderer's.
/// </summary>
public class MiniMap : MonoBehaviour
{
}
