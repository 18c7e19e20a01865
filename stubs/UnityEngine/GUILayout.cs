// Stand-in for the engine's GUILayout: the GUI's controls with automatic layout (see GUI for what
// they show and how they react; GUILayoutUtility for where they go).
namespace UnityEngine
{
	public class GUILayout
	{
		private static Rect Place(GUIContent content, GUIStyle style, GUILayoutOption[] options)
		{
			return GUILayoutUtility.Place((style ?? GUI.skin.label).CalcSize(content), options);
		}

		public static GUILayoutOption Width(float width)
		{
			return new GUILayoutOption(GUILayoutOption.Kind.Width, width);
		}

		public static GUILayoutOption Height(float height)
		{
			return new GUILayoutOption(GUILayoutOption.Kind.Height, height);
		}

		public static GUILayoutOption MinWidth(float minWidth)
		{
			return new GUILayoutOption(GUILayoutOption.Kind.MinWidth, minWidth);
		}

		public static GUILayoutOption MinHeight(float minHeight)
		{
			return new GUILayoutOption(GUILayoutOption.Kind.MinHeight, minHeight);
		}

		public static GUILayoutOption ExpandWidth(bool expand)
		{
			return new GUILayoutOption(GUILayoutOption.Kind.ExpandWidth, expand ? 1f : 0f);
		}

		public static void BeginArea(Rect screenRect, GUIStyle style)
		{
			// The style is ignored here. Unity draws the area's background with it.
			GUI.BeginArea(screenRect, null);
		}

		public static void BeginArea(Rect screenRect, string text, GUIStyle style)
		{
			GUI.BeginArea(screenRect, text);
		}

		public static void EndArea()
		{
			GUI.EndArea();
		}

		public static void BeginHorizontal(params GUILayoutOption[] options)
		{
			GUILayoutUtility.BeginGroup(true, options);
		}

		public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options)
		{
			// The style is ignored here, as in BeginVertical. Unity takes the group's background
			// and padding from it.
			GUILayoutUtility.BeginGroup(true, options);
		}

		public static void EndHorizontal()
		{
			GUILayoutUtility.EndGroup();
		}

		public static void BeginVertical(params GUILayoutOption[] options)
		{
			GUILayoutUtility.BeginGroup(false, options);
		}

		public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options)
		{
			GUILayoutUtility.BeginGroup(false, options);
		}

		public static void EndVertical()
		{
			GUILayoutUtility.EndGroup();
		}

		/// <summary>Everything inside is laid out in full; the scroll position is kept as given.</summary>
		public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
		{
			GUILayoutUtility.BeginGroup(false, options);
			return scrollPosition;
		}

		public static void EndScrollView()
		{
			GUILayoutUtility.EndGroup();
		}

		/// <summary>
		/// The body is empty, so nothing is inserted and controls are not pushed apart as in Unity.
		/// </summary>
		public static void FlexibleSpace()
		{
		}

		public static void Space(float pixels)
		{
			GUILayoutUtility.Space(pixels);
		}

		public static void Label(string text, params GUILayoutOption[] options)
		{
			Label(GUI.Content(text), GUI.skin.label, options);
		}

		public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
		{
			Place(content, style, options);
			GUI.Show(content.Caption);
		}

		public static void Box(string text, params GUILayoutOption[] options)
		{
			Place(GUI.Content(text), GUI.skin.box, options);
			GUI.Show(text);
		}

		public static void Box(Texture image, params GUILayoutOption[] options)
		{
			Place(GUI.Content(image), GUI.skin.box, options);
		}

		public static bool Button(string text, params GUILayoutOption[] options)
		{
			return Button(GUI.Content(text), GUI.skin.button, options);
		}

		public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			return Button(GUI.Content(text), style, options);
		}

		public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
		{
			return GUI.DoButton(Place(content, style, options), content);
		}

		public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
		{
			return Toggle(value, GUI.Content(text), GUI.skin.toggle, options);
		}

		public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
		{
			return Toggle(value, GUI.Content(text), style, options);
		}

		public static bool Toggle(bool value, Texture image, GUIStyle style, params GUILayoutOption[] options)
		{
			return Toggle(value, GUI.Content(image), style, options);
		}

		public static bool Toggle(bool value, GUIContent content, params GUILayoutOption[] options)
		{
			return Toggle(value, content, GUI.skin.toggle, options);
		}

		public static bool Toggle(bool value, GUIContent content, GUIStyle style, params GUILayoutOption[] options)
		{
			Place(content, style, options);
			return GUI.DoToggle(value, content);
		}

		public static int Toolbar(int selected, GUIContent[] contents, params GUILayoutOption[] options)
		{
			return Toolbar(selected, contents, GUI.skin.button, options);
		}

		public static int Toolbar(int selected, GUIContent[] contents, GUIStyle style, params GUILayoutOption[] options)
		{
			// The size is taken from empty content, not from the buttons' contents as in Unity.
			Place(GUI.Content(string.Empty), style, options);
			return GUI.DoSelection(selected, contents);
		}

		public static int SelectionGrid(int selected, string[] texts, int xCount, GUIStyle style, params GUILayoutOption[] options)
		{
			// xCount is ignored here. Unity wraps the grid after xCount cells per row.
			Place(GUI.Content(string.Empty), style, options);
			return GUI.DoSelection(selected, GUI.Contents(texts));
		}

		/// <summary>A slider is not dragged here: the value stays.</summary>
		public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
		{
			Place(GUI.Content(string.Empty), GUI.skin.horizontalSlider, options);
			GUIUtility.GetControlID(FocusType.Passive);
			// The slider's thumb stays on the bar: the value comes back within its ends.
			return Mathf.Clamp(value, Mathf.Min(leftValue, rightValue), Mathf.Max(leftValue, rightValue));
		}

		public static string TextField(string text, params GUILayoutOption[] options)
		{
			return TextField(text, 0, GUI.skin.textField, options);
		}

		public static string TextField(string text, int maxLength, params GUILayoutOption[] options)
		{
			return TextField(text, maxLength, GUI.skin.textField, options);
		}

		public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			return TextField(text, 0, style, options);
		}

		public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
		{
			Place(GUI.Content(text), style, options);
			return GUI.DoTextField(text, maxLength, false);
		}

		public static string TextArea(string text, params GUILayoutOption[] options)
		{
			return TextArea(text, GUI.skin.textArea, options);
		}

		public static string TextArea(string text, GUIStyle style, params GUILayoutOption[] options)
		{
			Place(GUI.Content(text), style, options);
			return GUI.DoTextField(text, 0, true);
		}
	}
}
