using UnityEngine;

/// <summary>
/// Special floating window that represents a dropdown window.
/// </summary>

public class DropdownWindow : DialogWindow
{
	/// <summary>
	/// Any loss of front position closes the list, so clicking elsewhere dismisses it.
	/// </summary>
	protected override void OnNotInFront() {
		// Destroy when deselecting
		Destroy(gameObject);
	}
}
