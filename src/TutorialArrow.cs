using System;
using UnityEngine;

/// <summary>
/// Pulses a tutorial arrow next to a target collider and moves it each frame to the target's
/// upper-left area. SetTarget shows or hides it, and Update positions it from the collider's box.
/// </summary>
public class TutorialArrow : MonoBehaviour {
	public UISprite m_arrowSprite;

	[NonSerialized]
	private Collider m_target;

	private float m_timer;

	public void SetTarget(Collider target) {
		m_target = target;
		// The timer resets only when visibility changes, so each pulse starts from half alpha.
		bool flag = target != null;
		if (flag != base.gameObject.active) {
			m_timer = 0f;
			base.gameObject.SetActiveRecursively(flag);
		}
	}

	private void Update() {
		if (m_target == null) {
			return;
		}
		m_timer += Time.deltaTime;
		// Alpha swings between 0 and 1 around 0.5.
		m_arrowSprite.color = new Color(1f, 1f, 1f, Mathf.Sin(m_timer * 7f) * 0.5f + 0.5f);
		// The target must be a BoxCollider, or this cast fails.
		BoxCollider boxCollider = (BoxCollider)m_target;
		Vector3 vector = base.transform.parent.InverseTransformPoint(m_target.transform.TransformPoint(boxCollider.center));
		// Offsets left by the larger of a quarter of the width and 0.45 of the smaller side. A
		// 100×40 box gives max(25, 18) = 25.
		float num = vector.x - Mathf.Max(boxCollider.size.x * 0.25f, Mathf.Min(boxCollider.size.x, boxCollider.size.y) * 0.45f);
		float num2 = vector.y + boxCollider.size.y * 0.45f;
		// Treats parent-local units as pixels around the screen centre and keeps the arrow 50
		// units inside the left and top edges.
		if (num - 50f < -Screen.width * 0.5f) {
			num = -Screen.width * 0.5f + 50f;
		}
		if (num2 + 50f > Screen.height * 0.5f) {
			num2 = Screen.height * 0.5f - 50f;
		}
		base.transform.localPosition = new Vector3(Mathf.Round(num), Mathf.Round(num2), -1099f);
	}
}
