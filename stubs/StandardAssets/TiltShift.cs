// Stand-in for the engine's standard tilt-shift image effect (TiltShift): the game sets its focal
// point. Rendering draws nothing here.
using UnityEngine;

public class TiltShift : MonoBehaviour
{
	public float focalPoint;
}
