// Stand-in for the engine's standard water reflection script (PlanarReflection): the game only
// turns it on and off. Rendering draws nothing here.
using UnityEngine;

public class PlanarReflection : MonoBehaviour
{
}
