// Stand-in for the widget kit's ActiveAnimation: plays an Animation forward or in reverse and
// keeps track of it on the animation's object. Nothing is animated here (the engine draws nothing);
// the component records the direction last asked for, toggling when asked to.
using UnityEngine;

public class ActiveAnimation : MonoBehaviour
{
	AnimationOrTween.Direction mDirection = AnimationOrTween.Direction.Reverse;

	public static ActiveAnimation Play(Animation anim, AnimationOrTween.Direction playDirection)
	{
		if (anim == null)
			return null;
		ActiveAnimation[] found = anim.GetComponents<ActiveAnimation>();
		ActiveAnimation active = found.Length > 0 ? found[0] : anim.gameObject.AddComponent<ActiveAnimation>();
		if (playDirection == AnimationOrTween.Direction.Toggle)
			playDirection = active.mDirection == AnimationOrTween.Direction.Forward ? AnimationOrTween.Direction.Reverse : AnimationOrTween.Direction.Forward;
		active.mDirection = playDirection;
		active.enabled = true;
		return active;
	}
}
