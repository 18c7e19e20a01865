/*
 * Lays out m_number copies of m_prefab as children in a grid, filling each row left to right with
 * at most m_maxColumns per row, and spaces them by the prefab's box collider size plus the spacing
 * fields. Refresh runs on Start and on every LateUpdate, in the editor as well. It rebuilds only
 * when a prefab is set and the number of existing controls differs from m_number, so changing
 * other fields alone does not trigger a new layout. A rebuild destroys the old controls, can
 * resize this object's collider and the m_autoResize background to fit, repositions this object by
 * m_pivot, and then instantiates the new controls.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Stack or a grid of controls. The control size is determined by the collider. Background is auto-sized if present.
/// </summary>

[ExecuteInEditMode]
public class ControlGrid : MonoBehaviour
{
	// Control type
    public GameObject m_prefab;
	public int m_minColumns;
	public int m_maxColumns;
	public int m_minRows;
	public int m_maxRows;
	public int m_number = 1;
	// Space horizontally
	public float m_horizontalSpace;
	// Space vertically
	public float m_verticalSpace;
	// Vertical offset from top
	public float m_topOffset;
	// Vertical offset from bottom
	public float m_bottomOffset;
	// Background to resize, optional
	public GameObject m_autoResize;
	// Position the parent accordingly to the box
	public UIWidget.Pivot m_pivot;
	public float m_xPosition;
	public float m_yPosition;
	public GameObject[] m_controls;
	
	void Start()
	{
		Refresh();
	}
	
	void LateUpdate() {
		Refresh();
	}
	
	public void Refresh()
	{
		if (m_prefab!=null && (m_controls==null || m_controls.Length!=m_number)) {
			// Determine number of columns and rows
			int maxcolumns = (m_maxColumns==0 ? 1000000 : m_maxColumns);
			int maxrows = (m_maxRows==0 ? 1000000 : m_maxRows);
			// With 5 controls and at most 3 columns, Clamp gives 3 columns for sizing.
			int dimx = Mathf.Clamp(m_number,m_minColumns,maxcolumns);
			// Rows come from a ceiling division: (5+3-1)/3 = 2 rows, which are then clamped to the
			// row range.
			int dimy = Mathf.Clamp((m_number+maxcolumns-1)/maxcolumns,m_minRows,maxrows);
			// Determine control size
			Vector3 cs3 = ((BoxCollider)m_prefab.collider).size;
			cs3.x += m_horizontalSpace;
			cs3.y += m_verticalSpace;
			// Remove old controls
			if (m_controls!=null) {
				foreach (GameObject c in m_controls) {
					// Destroy is deferred to the end of the frame in play mode, so deactivating
					// first hides the old controls at once.
					c.active = false;
					if (Application.isPlaying) {
						Destroy(c);
					} else {
						DestroyImmediate(c);
					}
				}
			}
			// Resize control and background if auto-resize
			if (m_autoResize!=null) {
                BoxCollider mybox = (BoxCollider)collider;
                Vector3 mysize = mybox.size;
                // Width is columns times pitch plus one extra gap, e.g. 3 columns of 100 with
                // spacing 10 give 3*110+10 = 340; height adds the top and bottom offsets as well.
                mybox.size = new Vector3(dimx*cs3.x+m_horizontalSpace,dimy*cs3.y+m_verticalSpace+m_topOffset+m_bottomOffset,mysize.z);
                mysize = m_autoResize.transform.localScale;
                m_autoResize.transform.localScale = new Vector3(dimx*cs3.x+m_horizontalSpace,dimy*cs3.y+m_verticalSpace+m_topOffset+m_bottomOffset,mysize.z);
                mysize = transform.localPosition;
                // The box's named edge is placed on (m_xPosition, m_yPosition) by moving the
                // centre half the box size away from it; centre pivots leave that axis untouched.
                if (m_pivot==UIWidget.Pivot.Right || m_pivot==UIWidget.Pivot.TopRight || m_pivot==UIWidget.Pivot.BottomRight) {
					mysize.x = m_xPosition-(dimx*cs3.x+m_horizontalSpace)*0.5f;
				} else if (m_pivot==UIWidget.Pivot.Left || m_pivot==UIWidget.Pivot.TopLeft || m_pivot==UIWidget.Pivot.BottomLeft) {
					mysize.x = m_xPosition+(dimx*cs3.x+m_horizontalSpace)*0.5f;
				}
                if (m_pivot==UIWidget.Pivot.Top || m_pivot==UIWidget.Pivot.TopRight || m_pivot==UIWidget.Pivot.TopLeft) {
					mysize.y = m_yPosition-(dimy*cs3.y+m_verticalSpace+m_topOffset+m_bottomOffset)*0.5f;
				} else if (m_pivot==UIWidget.Pivot.Bottom || m_pivot==UIWidget.Pivot.BottomRight || m_pivot==UIWidget.Pivot.BottomLeft) {
					mysize.y = m_yPosition+(dimy*cs3.y+m_verticalSpace+m_topOffset+m_bottomOffset)*0.5f;
				}
                transform.localPosition = mysize;
				if (Application.isPlaying) {
					SendMessage("OnResize", mybox.size, SendMessageOptions.DontRequireReceiver);
				}
            } 
			// Create controls in correct order
			m_controls = new GameObject[m_number];
            for(int i=0;i<m_number;i++){
                GameObject control = (GameObject) Instantiate(m_prefab);
                Vector3 cs0 = m_prefab.transform.localPosition;
                control.transform.parent = transform;
                // Each cell is offset from the prefab's own position by column i%maxcolumns and
                // row i/maxcolumns, and a truncated term centres the grid; e.g. 3 columns of pitch
                // 110 give (int)(55-165) = -110, placing the columns at -110, 0 and 110.
                control.transform.localPosition = new Vector3(cs0.x+(i%maxcolumns)*cs3.x+(int)(cs3.x*0.5f-dimx*cs3.x*0.5f),cs0.y-(i/maxcolumns)*cs3.y+(int)(dimy*cs3.y*0.5f-cs3.y*0.5f+m_bottomOffset*0.5f-m_topOffset*0.5f),cs0.z);
                control.transform.localRotation = m_prefab.transform.localRotation;
                control.transform.localScale = m_prefab.transform.localScale;
				m_controls[i] = control;
            }
        }
	}
}
