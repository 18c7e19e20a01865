/*
 * Holds a value that eases from a source toward a target through a caller-supplied interpolation
 * delegate. Setting target starts an animation from the current value. Setting value jumps
 * straight to it and stops any animation. Update advances the progress each frame and recomputes
 * the value.
 */
using UnityEngine;

public class AnimatableValue<T> where T : new() {
	public delegate T LerpDelegate(T s, T t, float l);
	private T m_value;
	private T m_source;
	private T m_target;
	private float m_lerp;
	private float m_speed = 1f;
	private LerpDelegate m_lerpDelegate;

	public AnimatableValue(T v, LerpDelegate lerp) {
		value = v;
		m_lerpDelegate = lerp;
	}

	/// <summary>
	/// Quartic ease-out of the progress: at m_lerp 0.5, t is 0.5, so the result is 1 - 0.0625 =
	/// 0.9375.
	/// </summary>
	private float SmoothLerp { get { float t = 1.0f - m_lerp; return 1.0f - t * t * t * t; } }
	
	public bool isFinished { get { return m_lerp >= 1.0f; } }
	
	public float speed {
		get { return m_speed; }
		set { m_speed = value; } 
	}
	
	public T target { 
		get { return m_target; }
		set { StartAnim(m_value, value); }
	}
	
	public T value {
		get { return m_value; }
		set {
			m_value = value;
			StopAnim(value);
		}
	}
	
	void StartAnim(T source, T target) {
		System.Collections.Generic.EqualityComparer<T> comp = System.Collections.Generic.EqualityComparer<T>.Default;
		if (comp.Equals(source, target)) {
			StopAnim(target);
			return;
		}
		// Re-assigning the target that is already being animated toward keeps the current
		// progress, so setting the same target every frame does not restart the ease.
		if (comp.Equals(m_target, target)) {
			return;
		}
		
		m_lerp = 0f;
		m_source = source;
		m_target = target;
	}
	
	void StopAnim(T target) {
		m_lerp = 1f;
		m_target = target;
	}
	
	/// <summary>
	/// Update current lerp state.
	/// </summary>
	/// <returns><c>true</c> if anim is over.</returns>
	public bool Update() {
		return Update(true);
	}
	
	/// <summary>
	/// Update current lerp state.
	/// </summary>
	/// <param name="smooth">If set to <c>true</c> smooth lerp.</param>
	/// <returns><c>true</c> if anim is over.</returns>
	public bool Update(bool smooth) {
		if (m_lerp < 1f) {
			// m_speed acts as a duration in seconds: with speed 0.5 at 60 fps, each frame adds
			// about 0.033, so progress reaches 1 after about 30 frames.
			m_lerp += Time.deltaTime / m_speed;
			m_value = m_lerpDelegate(m_source, m_target, smooth ? SmoothLerp : m_lerp);
			return false;
		}
		return true;
	}
	
	public override string ToString() {
		return m_value.ToString();
	}
	
	public static implicit operator T(AnimatableValue<T> v) {
		return v.m_value;
	}
}
