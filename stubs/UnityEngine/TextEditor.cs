// Stand-in for the engine's TextEditor: the cursor and selection of the focused text field (its
// state object), and copying the selection to the clipboard.
namespace UnityEngine
{
	public class TextEditor
	{
		/// <summary>The system clipboard's stand-in.</summary>
		internal static string s_clipboard = string.Empty;

		public GUIContent content = new GUIContent();
		public int pos;
		public int selectPos;

		public void Copy()
		{
			string text = content.text;
			int from = Mathf.Clamp(Mathf.Min(pos, selectPos), 0, text.Length);
			int to = Mathf.Clamp(Mathf.Max(pos, selectPos), 0, text.Length);
			if (to > from)
				s_clipboard = text.Substring(from, to - from);
		}
	}
}
