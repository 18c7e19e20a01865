/*
 * Edits a train composition packed into one uint as sixteen 2-bit slots, with slot i at bits
 * 2i..2i+1: 1 is a control car, 2 a power car, 3 a trailer and 0 empty. The code expects the cars
 * to fill the slots from slot 0 with no gaps. Each button handler rewrites m_config with bit
 * arithmetic and then calls Refresh, which rebuilds the grid, icons, error label and button states
 * from that value. OK and Cancel send the final value back to the timetable dialog and destroy
 * this window.
 */
using UnityEngine;

public class CustomizeDialog : DialogWindow
{
	public ControlGrid m_carsGrid;
	public Button m_addPowerCarButton;
	public Button m_addTrailerCarButton;
	public Button m_okButton;

	public UILabel m_errorLabel;

	private TimetableDialog m_timetableDialog;

	/// <summary>
	/// Set for the length of Refresh. Every handler returns early while it is set, so nothing
	/// rewrites m_config while the grid is being rebuilt.
	/// </summary>
	private bool m_refreshing = false;
	private uint m_config;

	/// <summary>
	/// The owner and config are stored before Refresh, because Refresh builds the whole view from
	/// m_config.
	/// </summary>
	public CustomizeDialog CreateInstance(TimetableDialog timetableDialog, uint config)
	{
		CustomizeDialog customizeDialog = (CustomizeDialog)CreateInstance();

		customizeDialog.m_timetableDialog = timetableDialog;
		customizeDialog.m_config = config;

		customizeDialog.Refresh();

		return customizeDialog;
	}

	public void Refresh()
	{
		m_refreshing = true;

		// Count cars
		int n0 = 0;
		int n1 = 0;
		int n2 = 0;

		// Counts occupied slots across all 16. The loop below reads only slots 0..count-1, which
		// relies on the cars being packed from slot 0.
		for (int i = 0; i < 16; i++)
		{
			uint c = (m_config >> (i << 1)) & 3;

			if (c == 1)
				n0++;
			else if (c == 2)
				n1++;
			else if (c == 3)
				n2++;
		}

		// Apply them
		m_carsGrid.m_number = n0 + n1 + n2;
		
		m_carsGrid.Refresh();

		// Apply car data
		for (int i = 0; i < m_carsGrid.m_number; i++)
		{
			uint c = (m_config >> (i << 1)) & 3;

			CustomizeItem item = m_carsGrid.m_controls[i].GetComponent<CustomizeItem>();

			if (c == 1)
				item.m_icon.spriteName = "car-control";
			else if (c == 2)
				item.m_icon.spriteName = "car-power";
			else if (c == 3)
				item.m_icon.spriteName = "car-trailer";

			string p = i.ToString();

			item.m_deleteButton.m_target = base.gameObject;
			item.m_deleteButton.m_parameter = p;

			item.m_rightButton.m_target = base.gameObject;
			item.m_rightButton.m_parameter = p;

			// The car in slot 0 can be neither deleted nor moved. The last car gets no move-right
			// button, since no car follows it.
			item.m_deleteButton.gameObject.SetActive(i != 0);
			item.m_rightButton.gameObject.SetActive(i != 0 && i < m_carsGrid.m_number - 1);
		}

		// Display errors
		m_errorLabel.enabled = (n1 * 3) < m_carsGrid.m_number;

		// Add buttons
		EnableButton(m_okButton, (n1 * 3 >= m_carsGrid.m_number));
		// Adding stops at 12 cars. OK, above, needs power cars to make up at least a third: 4 cars
		// with 1 power car give 3 < 4, so the error label shows and OK is disabled, while 3 cars
		// with 1 power car pass.
		EnableButton(m_addPowerCarButton, m_carsGrid.m_number < 12);
		EnableButton(m_addTrailerCarButton, m_carsGrid.m_number < 12);

		m_refreshing = false;
	}

	/// <summary>
	/// Does nothing if the button is already in that state. Otherwise it tints every child widget
	/// either fully opaque or to 25% alpha.
	/// </summary>
	private void EnableButton(Button button, bool enabled)
	{
		if (button.Enabled == enabled)
			return;

		foreach (UIWidget w in button.GetComponentsInChildren<UIWidget>())
		{
			w.color = new Color(1f, 1f, 1f, enabled ? 1f : 0.25f);
		}

		button.Enabled = enabled;
	}

	void OnDeleteCar(string parameter)
	{
		if (m_refreshing)
			return;

		// Get our next byte
		int t = int.Parse(parameter) << 1;

		// Keeps the slots below the deleted one and shifts every slot above it down by one.
		// Example: slots [1,2,3] = 0x39, delete index 1, t = 2: 0x39 & 0x3 = 0x1, (0x39 &
		// 0xfffffff0) >> 2 = 0xC, result 0xD = slots [1,3].
		m_config = (m_config & ~(0xffffffff << t)) | ((m_config & (0xfffffffc << t)) >> 2); // Delete!
		
		Refresh();
	}

	void OnMoveLeft(string parameter)
	{
		if (m_refreshing)
			return;

		// Get our current byte
		int t = (int.Parse(parameter) - 1) << 1;

		// Swaps slots index-1 and index: the 4 bits at t are cleared, the lower slot moves up two
		// bits and the upper slot moves down two.
		m_config = (m_config & ~(0xfu << t)) | ((m_config & (3u << t)) << 2) | ((m_config & (12u << t)) >> 2); // Swap right!
			
		Refresh();
	}
	
	void OnMoveRight(string parameter)
	{
		if (m_refreshing)
			return;

		// Get our current byte
		int t = int.Parse(parameter) << 1;

		// Swaps slots index and index+1. Example: [1,2,3] = 0x39, index 1, t = 2: 0x39 & ~0x3C =
		// 0x1, (0x39 & 0xC) << 2 = 0x20, (0x39 & 0x30) >> 2 = 0xC, result 0x2D = slots [1,3,2].
		m_config = (m_config & ~(0xfu << t)) | ((m_config & (3u << t)) << 2) | ((m_config & (12u << t)) >> 2); // Swap right!

		Refresh();
	}

	void OnAddPowerCar()
	{
		if (m_refreshing)
			return;

		// Get our current byte
		uint t = m_config | ((m_config & 0x55555555) << 1);

		// t has the high bit set in every occupied slot. Shifting it up one slot and masking with
		// ~t and 0xaaaaaaaa leaves the value 2 only in an empty slot that follows an occupied one.
		// Example: [1,2] = 0x9 gives t = 0xB, then (0x2C & ~0xB) & 0xaaaaaaaa = 0x20, result 0x29
		// = [1,2,2]. An all-empty config gains nothing.
		m_config = (m_config | (((t << 2) & ~t) & 0xaaaaaaaa)); // Add!
			
		Refresh();
	}

	void OnAddTrailerCar()
	{
		if (m_refreshing)
			return;

		// Get our current byte
		uint t = m_config | ((m_config & 0x55555555) << 1) | ((m_config & 0xaaaaaaaa) >> 1);

		// Here t has both bits set in every occupied slot, so the empty slot after the last car
		// gets 3. Example: [1,2] = 0x9 gives t = 0xF, 0x3C & ~0xF = 0x30, result 0x39 = [1,2,3].
		m_config = (m_config | ((t << 2) & ~t)); // Add!

		Refresh();
	}

	void OnOK()
	{
		// The receiver gets the edited config, and the reference is cleared before the window
		// object is destroyed.
		m_timetableDialog.SendMessage("OnCustomizeOK", m_config, SendMessageOptions.DontRequireReceiver);
		m_timetableDialog = null;

		Object.Destroy(base.gameObject);
	}

    void OnClose()
	{
		// Close and Cancel both report OnCustomizeCancel and pass the current config along.
		m_timetableDialog.SendMessage("OnCustomizeCancel", m_config, SendMessageOptions.DontRequireReceiver);
		m_timetableDialog = null;

        Object.Destroy(base.gameObject);
    }

	void OnCancel()
	{
		m_timetableDialog.SendMessage("OnCustomizeCancel", m_config, SendMessageOptions.DontRequireReceiver);
		m_timetableDialog = null;

        Object.Destroy(base.gameObject);
    }
}
