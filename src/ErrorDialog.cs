/*
 * Shows an error dialog built from the option string the same way as ConfirmDialog, plus a
 * message= option whose text is shown without a localized lookup. On Start it plays m_errorSound
 * through the Player's PlayerBase, or through MainMenu when no object is tagged Player, and it
 * selects itself in UICamera. OK and Cancel both send the ok= action to the receiver and then
 * close the dialog.
 */
using System;
using UnityEngine;
using System.Collections.Generic;

public class ErrorDialog : DialogWindow
{
	public UILabel m_titleLabel;
	public UILabel m_textLabel;
	public AudioClip m_errorSound;
	
	private string m_okAction;
	
	void Start()
	{
		string text = string.Empty;
		string param = string.Empty;
        if (m_options != null) {
            string[] opts = Utilities.StringSplit(m_options, ',');
            foreach (string opt in opts) {
                if (opt.StartsWith("text=")) {
                    text = Locale.Get("GUI_dialog-" + opt.Substring(5));
                } else if (opt.StartsWith("ok=")) {
                    m_okAction = opt.Substring(3);
                } else if (opt.StartsWith("parameter=")) {
                    param = opt.Substring(10).Replace('<', ',');
                } else if (opt.StartsWith("message=")) {
                    // Each of text= and message= overwrites text, so whichever comes last wins,
                    // and message= also replaces any parameter= value.
                    text = "{0}";
                    param = opt.Substring(8).Replace('<', ',');
                }
            }
        }
        m_textLabel.text = string.Format(text,param);
		
		GameObject player = GameObject.FindWithTag("Player");
		if (player!=null) {
			PlayerBase controller = player.GetComponent<PlayerBase>();
			if (controller!=null) {
				controller.PlayFeedbackSound(m_errorSound);
			}
		} else {
			player = GameObject.FindWithTag("MainMenu");
			if (player!=null) {
				MainMenu mainMenu = player.GetComponent<MainMenu>();
				if (mainMenu!=null) {
					mainMenu.PlayFeedbackSound(m_errorSound);
				}
			}
		}
		// Workaround for button focus issue
        UICamera.selectedObject = gameObject;
	}
	
	void OnOK()
	{
		if (m_receiver!=null && m_okAction!=null)
			m_receiver.SendMessage(m_okAction, SendMessageOptions.DontRequireReceiver);
		Destroy(gameObject);
	}
	
	void OnCancel()
	{
		if (m_receiver!=null && m_okAction!=null)
			m_receiver.SendMessage(m_okAction, SendMessageOptions.DontRequireReceiver);
		Destroy(gameObject);
	}

}
