using UnityEngine;

/// <summary>
/// Special floating window that represents a dialog.
/// </summary>

public class DialogWindow : FloatingWindow
{
	protected GameObject m_receiver;
	protected string m_options;
	
	public DialogWindow CreateInstance() {
		// New dialogs are parented under the object tagged DialogWindows, which must exist.
		GameObject dialogdest = GameObject.FindGameObjectWithTag("DialogWindows");
		DialogWindow inst = (DialogWindow)CreateInstance(dialogdest.transform);
		return inst;
	}

	public DialogWindow CreateInstance(GameObject receiver, string options) {
		GameObject dialogdest = GameObject.FindGameObjectWithTag("DialogWindows");
		DialogWindow inst = (DialogWindow)CreateInstance(dialogdest.transform);
		// Subclasses read the receiver and options later, in their Start.
		inst.m_receiver = receiver;
		inst.m_options = options;
		return inst;	
	}
	
	void OnCoverPress() {
		// Follow to front if it isn't already
		BringToFront(true);
	}
}
