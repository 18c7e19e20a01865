/*
 * Works as a single-choice dropdown. OnDownPress toggles a list window created from m_listPrefab,
 * which is filled through its ControlGrid with one Button per entry of m_options. Each button
 * targets this object and carries its index as a string, which OnItemPress parses, stores through
 * SetValue and forwards to m_target as m_action before closing the list. While the list is open,
 * Update keeps it just below this control, and disabling this object closes it.
 */
using UnityEngine;
using System;

/// <summary>
/// A special component that creates a dropdown list connected to a control.
/// </summary>
public class DropdownBox : MonoBehaviour
{
	public DialogWindow m_listPrefab;
	public UILabel m_label;
	public string[] m_options;
	public int m_selected = 0;
	public GameObject m_target;
	public string m_action = "OnDrowdownChange";
    public float m_minWidth;
    public UIInput m_input;
	
	[System.NonSerialized]
	public DialogWindow m_listObject = null;
	
	private BoxCollider m_collider = null;
	
	// Use this for initialization
	void Awake()
	{
		m_collider = (BoxCollider)collider;
		SetValue(m_selected);
	}
	
	/// <summary>
	/// With an empty options array the clamp's upper bound is -1, so the value becomes -1 and the
	/// label and input are left unchanged.
	/// </summary>
	public void SetValue(int value) {
		if (m_options!=null) {
			value = Mathf.Clamp(value,0,m_options.Length-1);
		}
		m_selected = value;
		if (m_options != null && m_options.Length > 0) {
            if (m_label != null)
			    m_label.text = m_options[m_selected];
            if (m_input != null)
                m_input.text = m_options[m_selected];
        }
	}
	
	void PopulateList()
	{
		// Width adjustment if necessary
		float w = Mathf.Max(m_minWidth,m_collider.size.x);
		BoxCollider boxCollider = (BoxCollider)m_listObject.collider;
		boxCollider.size = new Vector3(w,boxCollider.size.y,boxCollider.size.z);
		m_listObject.m_background.transform.localScale = new Vector3(w+4.0f,m_listObject.m_background.transform.localScale.y,m_listObject.m_background.transform.localScale.z);
		// Check for scroll bar
		ScrollBar sb = m_listObject.GetComponentInChildren<ScrollBar>();
		// Puts the scroll bar 8 units inside the right edge of the list.
		sb.transform.localPosition = new Vector3(w*0.5f-8.0f,0.0f,0.0f);
		UIPanel up = sb.m_scrollArea.GetComponent<UIPanel>();
		up.clipRange = new Vector4(0.0f, 0.0f, w, up.clipRange.w);
		boxCollider = (BoxCollider)up.collider;
		boxCollider.size = new Vector3(w-16.0f,boxCollider.size.y,boxCollider.size.z);
		// Populate list
		ControlGrid grid = m_listObject.GetComponentInChildren<ControlGrid>();
		grid.m_number = m_options!=null?m_options.Length:0;
		grid.Refresh();
		for(int i=0;i<grid.m_controls.Length;i++){
			Button button = grid.m_controls[i].GetComponent<Button>();
			button.m_target = gameObject;
			// The index travels as text because Button sends m_parameter as a string.
			button.m_parameter = ""+i;
			boxCollider = (BoxCollider)button.collider;
			boxCollider.size = new Vector3(w-16.0f,boxCollider.size.y,boxCollider.size.z);
			button.spriteObject.transform.localScale = new Vector3(w-16.0f,button.spriteObject.transform.localScale.y,button.spriteObject.transform.localScale.z);
			// Set window properties 
			UILabel l = button.GetComponentInChildren<UILabel>();
			l.text = m_options[i];
			l.lineWidth = (int)(w-20.0f);
		}
	}
	
	public void OnDownPress()
	{
		if (m_listObject!=null) {
			GameObject.Destroy(m_listObject.gameObject);
			m_listObject = null;
		} else {
			// Calling Update straight away puts the new list in place before its first frame is
			// drawn.
			m_listObject = m_listPrefab.CreateInstance();
			PopulateList();
			Update();
		}
	}
	
	void Update ()
	{
		if (m_listObject!=null) {
			Vector3 pos = m_listObject.transform.parent.InverseTransformPoint(transform.TransformPoint(m_collider.center));
			// Moves the list down by half this control's height plus half the list's height, e.g.
			// heights 30 and 200 give 115; z keeps the list's own depth.
			pos.y -= m_collider.size.y*0.5f+((BoxCollider)m_listObject.collider).size.y*0.5f;
			pos.z = m_listObject.transform.localPosition.z;
			m_listObject.transform.localPosition = pos;
		}
	}
	
	void OnDisable()
	{
		if (m_listObject != null) {
			GameObject.Destroy(m_listObject.gameObject);
			m_listObject = null;
		}
	}

	void OnItemPress(string parameter) {
		SetValue(int.Parse(parameter));
		if (m_listObject != null) {
			GameObject.Destroy(m_listObject.gameObject);
			m_listObject = null;
		}
		if (m_target != null) {
			// Sent without DontRequireReceiver, so Unity reports an error if the target has no
			// matching method.
			m_target.SendMessage(m_action,m_selected);
		}
	}
}
