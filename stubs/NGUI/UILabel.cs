// Stand-in for the widget kit's UILabel: a line or block of text. Nothing is drawn: the label keeps
// its text and measures it with a fixed glyph advance (half the font size, the font size being the
// transform's scale), wrapping words at lineWidth pixels. `screen` lists its text without the kit's
// [RRGGBB] / [-] colour markup.
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public class UILabel : UIWidget, StandIn.IScreenText
{
	/// <summary>A glyph's advance relative to the font size.</summary>
	const float GlyphAdvance = 0.5f;

	string mText = string.Empty;
	int mLineWidth = 0;

	public string text
	{
		get { return mText; }
		set { mText = value ?? string.Empty; }
	}

	/// <summary>Maximum width of a line in pixels; 0 means no wrapping.</summary>
	public int lineWidth
	{
		get { return mLineWidth; }
		set { mLineWidth = value; }
	}

	/// <summary>The printed text's size relative to the font size: the widest line's advance and
	/// the number of lines.</summary>
	public Vector2 relativeSize
	{
		get
		{
			List<string> lines = Lines();
			int widest = 0;
			foreach (string line in lines)
			{
				if (line.Length > widest)
					widest = line.Length;
			}
			return new Vector2(widest * GlyphAdvance, lines.Count);
		}
	}

	string StandIn.IScreenText.ScreenText
	{
		get { return Visible ? StripMarkup(mText) : null; }
	}

	/// <summary>The printed lines: the text's own lines, words wrapped at lineWidth.</summary>
	List<string> Lines()
	{
		List<string> lines = new List<string>();
		string plain = StripMarkup(mText);
		if (plain.Length == 0)
			return lines;
		float scale = transform.localScale.x;
		int maxChars = int.MaxValue;
		if (mLineWidth > 0 && scale > 0f)
			maxChars = Mathf.Max(1, (int)(mLineWidth / (scale * GlyphAdvance)));
		foreach (string paragraph in plain.Split('\n'))
		{
			string line = string.Empty;
			foreach (string word in paragraph.Split(' '))
			{
				string candidate = line.Length == 0 ? word : line + " " + word;
				if (candidate.Length <= maxChars || line.Length == 0)
				{
					line = candidate;
					continue;
				}
				AddLine(lines, line, maxChars);
				line = word;
			}
			AddLine(lines, line, maxChars);
		}
		return lines;
	}

	/// <summary>Adds a line, cutting a word that alone is wider than the line.</summary>
	static void AddLine(List<string> lines, string line, int maxChars)
	{
		while (line.Length > maxChars)
		{
			lines.Add(line.Substring(0, maxChars));
			line = line.Substring(maxChars);
		}
		lines.Add(line);
	}

	/// <summary>The text without colour markup: [RRGGBB] starts a colour, [-] ends it.</summary>
	internal static string StripMarkup(string s)
	{
		if (string.IsNullOrEmpty(s) || s.IndexOf('[') < 0)
			return s ?? string.Empty;
		StringBuilder sb = new StringBuilder(s.Length);
		for (int i = 0; i < s.Length; i++)
		{
			if (s[i] == '[')
			{
				if (i + 2 < s.Length && s[i + 1] == '-' && s[i + 2] == ']')
				{
					i += 2;
					continue;
				}
				if (i + 7 < s.Length && s[i + 7] == ']' && IsHex(s.Substring(i + 1, 6)))
				{
					i += 7;
					continue;
				}
			}
			sb.Append(s[i]);
		}
		return sb.ToString();
	}

	static bool IsHex(string s)
	{
		foreach (char c in s)
		{
			if (!System.Uri.IsHexDigit(c))
				return false;
		}
		return true;
	}
}
