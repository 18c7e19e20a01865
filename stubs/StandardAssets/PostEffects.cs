// Stand-ins for the engine's standard image effects that the game only turns on and off from the
// settings: bloom with lens flares, ambient occlusion and antialiasing. Rendering draws nothing here.
using UnityEngine;

public class BloomAndLensFlares : MonoBehaviour
{
}

public class SSAOEffect : MonoBehaviour
{
}

public class AntialiasingAsPostEffect : MonoBehaviour
{
}
