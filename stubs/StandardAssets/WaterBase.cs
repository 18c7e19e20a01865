// Stand-in for the engine's standard water script (WaterBase): holds the water's shared material,
// whose colours the game sets.
using UnityEngine;

public class WaterBase : MonoBehaviour
{
	public Material sharedMaterial;
}
