// Stand-in for the engine's MonoBehaviour: the base of the game's scripts. The engine calls their
// Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnGUI, OnDisable and OnDestroy by
// name (see StandIn.Lifecycle); coroutines run in the frame loop.
using System.Collections;
using StandIn;

namespace UnityEngine
{
	public class MonoBehaviour : Behaviour
	{
		internal bool m_awoken;
		internal bool m_started;
		internal bool m_onEnableCalled;

		public Coroutine StartCoroutine(IEnumerator routine)
		{
			return Coroutines.Start(this, routine);
		}
	}
}
