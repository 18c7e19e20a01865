// Stand-in for the widget kit's UICamera: turns the pointer and keys into the kit's events, sent by
// SendMessage to the object under the pointer (OnRaycastCollider with the hit point, OnHover,
// OnPress, OnClick) or to the selected object (OnSelect, OnInput, OnSubmit on Return). The pointer
// is the Player's input script:
//   click PATH        the pointer moves onto the object at PATH and clicks it (or, when no object
//                     has that path, the GUI control that showed PATH as its caption)
//   hover PATH        the pointer moves onto the object at PATH
//   text PATH VALUE   the UIInput at PATH is selected, VALUE typed into it (OnInput), then Return
// Like the kit's own Update, the events of a line are delivered in the next frame, before the
// scripts' Update (from StandIn.Engine.BeforeFrame), one line a frame. While UICamera components
// exist and none is enabled, the pointer reaches nothing.
using System.Collections.Generic;
using StandIn;
using UnityEngine;

public class UICamera : MonoBehaviour
{
	static readonly List<UICamera> s_cameras = new List<UICamera>();
	static readonly Queue<System.Action> s_pending = new Queue<System.Action>();
	static GameObject s_selected;
	static GameObject s_hovered;

	/// <summary>The object that receives keyboard input; it hears OnSelect(false) when it loses
	/// the selection and the new one OnSelect(true).</summary>
	public static GameObject selectedObject
	{
		get { return s_selected; }
		set
		{
			if (s_selected == value)
				return;
			GameObject old = s_selected;
			s_selected = value;
			if (old != null)
				old.SendMessage("OnSelect", false, SendMessageOptions.DontRequireReceiver);
			if (s_selected != null && s_selected == value)
				s_selected.SendMessage("OnSelect", true, SendMessageOptions.DontRequireReceiver);
		}
	}

	void Awake()
	{
		s_cameras.Add(this);
	}

	void OnDestroy()
	{
		s_cameras.Remove(this);
	}

	[Boot]
	internal static void Register()
	{
		s_cameras.Clear();
		s_pending.Clear();
		s_selected = null;
		s_hovered = null;
		Engine.RegisterCommand("click", delegate(string path) { s_pending.Enqueue(delegate { Click(path.Trim()); }); });
		Engine.RegisterCommand("hover", delegate(string path) { s_pending.Enqueue(delegate { Hover(path.Trim()); }); });
		Engine.RegisterCommand("text", delegate(string rest) { s_pending.Enqueue(delegate { Text(rest); }); });
		Engine.BeforeFrame += Step;
	}

	/// <summary>One frame of input: the next line's events, then Return for the selection.</summary>
	static void Step()
	{
		if (s_pending.Count > 0)
			s_pending.Dequeue()();
		if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) && s_selected != null && Reaches())
			Submit(s_selected);
	}

	/// <summary>False while the scene has UICameras and all of them are off.</summary>
	static bool Reaches()
	{
		bool any = false;
		foreach (UICamera cam in s_cameras)
		{
			if (cam == null)
				continue;
			if (cam.enabled && cam.gameObject.activeInHierarchy)
				return true;
			any = true;
		}
		return !any;
	}

	static GameObject Target(string verb, string path)
	{
		GameObject go = Engine.FindPath(path);
		if (go == null)
			Engine.Log(verb + ": no active object at " + path);
		else if (!Reaches())
		{
			Engine.Log(verb + ": no UICamera is enabled");
			go = null;
		}
		return go;
	}

	static void Notify(GameObject go, string message, object value)
	{
		if (go != null)
			go.SendMessage(message, value, SendMessageOptions.DontRequireReceiver);
	}

	/// <summary>The pointer comes over go: the ray's hit point, then the change of hover.</summary>
	static void MoveOnto(GameObject go)
	{
		Notify(go, "OnRaycastCollider", go.transform.position);
		if (s_hovered == go)
			return;
		GameObject old = s_hovered;
		s_hovered = go;
		Notify(old, "OnHover", false);
		Notify(go, "OnHover", true);
	}

	static void Hover(string path)
	{
		GameObject go = Target("hover", path);
		if (go != null)
			MoveOnto(go);
	}

	static void Click(string path)
	{
		// Not an object's path: a caption the immediate-mode GUI drew in the last frame.
		if (Engine.FindPath(path) == null && GUI.StandInClick(path))
			return;
		GameObject go = Target("click", path);
		if (go == null)
			return;
		MoveOnto(go);
		Notify(go, "OnPress", true);
		selectedObject = go;
		Notify(go, "OnPress", false);
		Notify(go, "OnClick", null);
	}

	static void Text(string rest)
	{
		rest = rest.TrimStart();
		// A path may hold spaces: it ends at the first space after which it names an object.
		int space = rest.IndexOf(' ');
		while (space >= 0 && Engine.FindPath(rest.Substring(0, space)) == null && rest.IndexOf(' ', space + 1) >= 0)
			space = rest.IndexOf(' ', space + 1);
		string path = space < 0 ? rest : rest.Substring(0, space);
		string value = space < 0 ? string.Empty : rest.Substring(space + 1);
		GameObject go = Target("text", path);
		if (go == null)
			return;
		UIInput[] inputs = go.GetComponentsInChildren<UIInput>();
		if (inputs.Length == 0)
		{
			Engine.Log("text: no UIInput at " + path);
			return;
		}
		UIInput input = inputs[0];
		selectedObject = input.gameObject;
		input.text = string.Empty;
		Notify(input.gameObject, "OnInput", value);
		Submit(input.gameObject);
	}

	/// <summary>Return: a field submits its text; any other selection hears OnSubmit.</summary>
	static void Submit(GameObject go)
	{
		UIInput[] inputs = go.GetComponents<UIInput>();
		if (inputs.Length > 0)
			inputs[0].Submit();
		else
			Notify(go, "OnSubmit", null);
	}
}
