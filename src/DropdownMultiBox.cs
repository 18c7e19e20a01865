/*
 * Works as a multi-choice version of DropdownBox: the list holds Checkbox controls, and m_selected
 * keeps one flag per entry of m_options. Opening the list builds the checkboxes and forces each
 * one to its stored flag. When a checkbox calls OnItemPress, all checkboxes are read back into
 * m_selected and the label is rebuilt. The label joins the chosen options using a localized format
 * pattern. The list closes on a second OnDownPress or on disable, and Update keeps it below the
 * control.
 */
using UnityEngine;
using System;

/// <summary>
/// A special component that creates a dropdown list connected to a control.
/// </summary>
public class DropdownMultiBox : MonoBehaviour
{
	public DialogWindow m_listPrefab;
	public UILabel m_label;
	public string[] m_options;
	public bool[] m_selected;
    public float m_minWidth;
	
	[System.NonSerialized]
	public DialogWindow m_listObject = null;
	
	// Inner state
	private BoxCollider m_collider = null;
	private bool m_refreshing = false;
		
	// Use this for initialization
	void Awake()
	{
		m_collider = (BoxCollider)collider;
		UpdateValue();
	}
	
	// Update value from UI
    public void UpdateValue()
	{
		// The pattern takes the text built so far as {0} and the next chosen option as {1}; if it
		// were "{0}, {1}", selecting entries 0 and 2 of A, B, C would give "A, C".
		string separator = Locale.Get("DROPDOWN_GROUP_PATTERN");
		string chosen = null;
        if (m_selected != null) {
            // m_selected drives the loop, so m_options must be at least as long.
            for (int i = 0; i < m_selected.Length; i++) {
                if (m_selected[i]) {
                    if (chosen != null) {
                        chosen = string.Format(separator, chosen, m_options[i]);
                    } else {
                        chosen = m_options[i];
                    }
                }
            }
        }
        if (m_label != null) {
			m_label.text = (chosen!=null?chosen:string.Empty);
		}
    }

    // Populate list of options
	void PopulateList()
	{
		// ForceChecked below fires change notifications at this object; the flag makes OnItemPress
		// ignore them, so it does not read checkboxes that have not been forced yet and overwrite
		// m_selected.
		m_refreshing = true;
		// Width adjustment if necessary
		float w = Mathf.Max(m_minWidth,m_collider.size.x);
		BoxCollider boxCollider = (BoxCollider)m_listObject.collider;
		boxCollider.size = new Vector3(w,boxCollider.size.y,boxCollider.size.z);
		m_listObject.m_background.transform.localScale = new Vector3(w+4.0f,m_listObject.m_background.transform.localScale.y,m_listObject.m_background.transform.localScale.z);
		// Check for scroll bar
		ScrollBar sb = m_listObject.GetComponentInChildren<ScrollBar>();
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
			Checkbox check = grid.m_controls[i].GetComponent<Checkbox>();
			// The receiver is set before ForceChecked, so the notifications from setup come here
			// and are ignored.
			check.eventReceiver = gameObject;
			boxCollider = (BoxCollider)check.collider;
			boxCollider.size = new Vector3(w-16.0f,boxCollider.size.y,boxCollider.size.z);
			// Set window properties
			UISlicedSprite us = check.GetComponentInChildren<UISlicedSprite>();
			us.transform.localScale = new Vector3(w-16.0f,us.transform.localScale.y,us.transform.localScale.z);
			UILabel l = check.GetComponentInChildren<UILabel>();
			l.text = m_options[i];
			l.lineWidth = (int)(w-40.0f);
			// Places the check sprite at the left edge of the label area.
			check.spriteObject.transform.localPosition = new Vector3((w-40.0f)*-0.5f,0.0f,0.0f);
            // ForceChecked also works on a checkbox whose Start has not run yet; otherwise it
            // inverts mChecked first so that Set sees a change and refreshes the sprite and color.
            check.ForceChecked(m_selected[i]);
		}
		m_refreshing = false;
	}
	
	public void OnDownPress()
	{
		if (m_listObject!=null) {
			GameObject.Destroy(m_listObject.gameObject);
			m_listObject = null;
		} else {
			m_listObject = m_listPrefab.CreateInstance();
			PopulateList();
			Update();
		}
	}
	
    // Update position
	void Update ()
	{
		if (m_listObject!=null) {
            Vector3 pos = m_listObject.transform.parent.InverseTransformPoint(transform.TransformPoint(m_collider.center));
			// Same placement below the control as in DropdownBox.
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

	void OnItemPress(bool activate) {
		if (m_refreshing) return;
		ControlGrid grid = m_listObject.GetComponentInChildren<ControlGrid>();
		for(int i=0;i<grid.m_controls.Length;i++){
			Checkbox check = grid.m_controls[i].GetComponent<Checkbox>();
			// Every checkbox is re-read, because the bool argument does not say which one changed.
			m_selected[i] = check.isChecked;
		}
		UpdateValue();
	}
}
