// Stand-in for the engine's Rigidbody: no physics simulation runs; the body stays where its
// transform puts it.
namespace UnityEngine
{
	public class Rigidbody : Component
	{
		/// <summary>The body's centre: its transform's position.</summary>
		public Vector3 worldCenterOfMass
		{
			get { return transform.position; }
		}
	}
}
