using UnityEngine;

/// <summary>
/// Control that behaves like a checkbox with a check sign within.
/// </summary>
public class Checkbox:MonoBehaviour
{
	[System.NonSerialized]
	private bool
		mInitialized;
	public Animation
		checkAnimation;
	public static Checkbox
		current;
	// Call the OnActivate function of the target object
	public GameObject
		eventReceiver;
	public string
		functionName = "OnActivate";
	// State sprites
	public string
		uncheckedSprite = string.Empty;
	// Sprite that gets checked
	public string
		checkedSprite = string.Empty;
	public string
		hoverSprite = string.Empty;
	public UIWidget
		colorObject;
	public Color
		uncheckedColor = Color.white;
	public Color
		checkedColor = Color.gray;
	public Color
		hoverColor = Color.yellow;
	public UISprite
		spriteObject;
	public string
		parameter = string.Empty;
	public bool
		startsChecked = true;
	public bool
		Enabled = true;
	public bool
		option = false;
	public bool
		optionCanBeNone = false;
	private bool
		mChecked = true;
	private Transform
		mTrans;
	
	public bool isChecked {
		get {
			return mChecked;
		}
		set {
			// In an option group, setting false is ignored unless optionCanBeNone is set. Setting
			// true clears the sibling options in Set.
			if (option == false || value == true || optionCanBeNone) {
				Set (value);
			}
		}
	}

	public void ForceChecked (bool ischecked)
	{
		if (mInitialized) {
			// mChecked is inverted first so Set always sees a change, refreshing the look and
			// firing the event even if the state is unchanged.
			mChecked = !ischecked;
			Set (ischecked);
		} else {
			startsChecked = ischecked;
			// Before Start has run, this only changes the initial state and runs initialization
			// early.
			Start ();
		}
	}

	public void Start ()
	{
		if (!mInitialized) {
			mInitialized = true;
			mTrans = transform;

			// You can't use this script if there's no event receiver set since then there would be no point to it
			if (eventReceiver == null)
				eventReceiver = gameObject;

			mChecked = !startsChecked;
			Set (startsChecked);
		}
	}
	
	public void OnHover (bool isOver)
	{
		if (!Enabled)
						return;
		
		// Hover changes the look only while unchecked, so the checked look is never overwritten.
		if (spriteObject != null && mChecked == false && hoverSprite != string.Empty)
			spriteObject.spriteName = isOver ? hoverSprite : uncheckedSprite;
		if (colorObject != null && mChecked == false)
			colorObject.color = isOver ? hoverColor : uncheckedColor;
	}
	
	private void OnPress (bool isPressed)
	{
		if (isPressed && enabled && Enabled) {
			isChecked = !isChecked;
		}
	}
	
	private void Set (bool state)
	{
		if (mChecked != state) {
			if (option && state) {
				// Uncheck all other options
				Checkbox[] boxes = mTrans.parent.GetComponentsInChildren<Checkbox> ();
				foreach (Checkbox box in boxes) {
					if (box != this && box.option) {
						box.Set (false);
					}
				}
			}
			mChecked = state;
			if (spriteObject != null) {
				spriteObject.spriteName = mChecked ? checkedSprite : uncheckedSprite;
			}
			if (colorObject != null) {
				colorObject.color = mChecked ? checkedColor : uncheckedColor;
			}
			if (eventReceiver != null && (!string.IsNullOrEmpty (functionName))) {				
				// Notify the widget that the selection state has changed
				current = this;
				// With a parameter, the receiver hears only when the box becomes checked and gets
				// that string. Without one, it gets the new bool on every change.
				if (parameter != string.Empty) {
					if (mChecked)
						eventReceiver.SendMessage (functionName, parameter, SendMessageOptions.DontRequireReceiver);
				} else {
					eventReceiver.SendMessage (functionName, mChecked, SendMessageOptions.DontRequireReceiver);
				}
			}
			if (checkAnimation != null) {
				ActiveAnimation.Play (checkAnimation, state ? AnimationOrTween.Direction.Forward : AnimationOrTween.Direction.Reverse);
			}
		}
	}
}
