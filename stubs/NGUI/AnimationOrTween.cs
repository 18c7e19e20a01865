// Stand-in for the widget kit's AnimationOrTween: the names shared by its animation and tween
// helpers (the direction to play in).
public class AnimationOrTween
{
	public enum Direction
	{
		Reverse = -1,
		Toggle = 0,
		Forward = 1,
	}
}
