using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using UnityEngine;

/// <summary>
/// Small helpers shared by the game's scripts.
/// </summary>
public static class Utilities
{
	/// <summary>
	/// True when the program was started with the given command-line argument.
	/// </summary>
	public static bool HasArgument(string argument)
	{
		string[] args = Environment.GetCommandLineArgs();
		for (int i = 0; i < args.Length; i++)
		{
			if (args[i] == argument)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// The object as T, or null when it is not one.
	/// </summary>
	public static T SafeCast<T>(object obj) where T : class
	{
		return obj as T;
	}

	/// <summary>
	/// Splits an option string. An empty or null string gives no parts at all (string.Split would
	/// give one empty part); empty parts between separators are kept, so fields stay in place.
	/// </summary>
	public static string[] StringSplit(string text, params char[] separators)
	{
		if (text == null || text.Length == 0)
		{
			return new string[0];
		}
		return text.Split(separators);
	}

	/// <summary>
	/// value without lead at its start and trail at its end; removed tells whether both were
	/// there (otherwise value is returned as it was).
	/// </summary>
	public static string RemoveLeadingAndTrailingChar(string value, string lead, string trail, out bool removed)
	{
		removed = value != null && value.Length >= lead.Length + trail.Length && value.StartsWith(lead, StringComparison.Ordinal) && value.EndsWith(trail, StringComparison.Ordinal);
		if (removed)
		{
			return value.Substring(lead.Length, value.Length - lead.Length - trail.Length);
		}
		return value;
	}

	public static string RemoveLeadingAndTrailingChar(string value, string mark)
	{
		bool removed;
		return RemoveLeadingAndTrailingChar(value, mark, mark, out removed);
	}

	/// <summary>
	/// A copy of the array without the element at index.
	/// </summary>
	public static T[] RemoveAt<T>(T[] array, int index)
	{
		T[] result = new T[array.Length - 1];
		Array.Copy(array, 0, result, 0, index);
		Array.Copy(array, index + 1, result, index, array.Length - index - 1);
		return result;
	}

	/// <summary>
	/// The index of the highest set bit (512 gives 9), -1 for 0.
	/// </summary>
	public static int HighestBit(uint value)
	{
		int bit = -1;
		while (value != 0)
		{
			value >>= 1;
			bit++;
		}
		return bit;
	}

	/// <summary>
	/// The rectangle made smaller by amount on every side.
	/// </summary>
	public static Rect ShrinkRect(Rect rect, float amount)
	{
		return new Rect(rect.x + amount, rect.y + amount, rect.width - amount * 2f, rect.height - amount * 2f);
	}

	public static void SetLayerRecursively(Transform transform, int layer)
	{
		transform.gameObject.layer = layer;
		foreach (Transform child in transform)
		{
			SetLayerRecursively(child, layer);
		}
	}

	/// <summary>
	/// Tangents for normal mapping from each triangle's texture directions, made perpendicular to
	/// the vertex normal; w gives the handedness of the bitangent.
	/// </summary>
	public static Vector4[] CalculateTangents(int[] triangles, Vector3[] vertices, Vector2[] uvs, Vector3[] normals)
	{
		Vector3[] tan1 = new Vector3[vertices.Length];
		Vector3[] tan2 = new Vector3[vertices.Length];
		for (int i = 0; i + 2 < triangles.Length; i += 3)
		{
			int i1 = triangles[i];
			int i2 = triangles[i + 1];
			int i3 = triangles[i + 2];
			Vector3 e1 = vertices[i2] - vertices[i1];
			Vector3 e2 = vertices[i3] - vertices[i1];
			float s1 = uvs[i2].x - uvs[i1].x;
			float s2 = uvs[i3].x - uvs[i1].x;
			float t1 = uvs[i2].y - uvs[i1].y;
			float t2 = uvs[i3].y - uvs[i1].y;
			float div = s1 * t2 - s2 * t1;
			float r = (div != 0f) ? 1f / div : 0f;
			Vector3 sdir = (e1 * t2 - e2 * t1) * r;
			Vector3 tdir = (e2 * s1 - e1 * s2) * r;
			tan1[i1] += sdir;
			tan1[i2] += sdir;
			tan1[i3] += sdir;
			tan2[i1] += tdir;
			tan2[i2] += tdir;
			tan2[i3] += tdir;
		}
		Vector4[] tangents = new Vector4[vertices.Length];
		for (int i = 0; i < vertices.Length; i++)
		{
			Vector3 n = normals[i];
			Vector3 t = tan1[i];
			Vector3 tangent = (t - n * Vector3.Dot(n, t)).normalized;
			float w = (Vector3.Dot(Vector3.Cross(n, t), tan2[i]) < 0f) ? -1f : 1f;
			tangents[i] = new Vector4(tangent.x, tangent.y, tangent.z, w);
		}
		return tangents;
	}

	/// <summary>
	/// Draws the tooltip of the GUI control under the mouse next to the mouse; called last in an
	/// OnGUI so it lies on top.
	/// </summary>
	public static void ShowToolTips()
	{
		string tooltip = GUI.tooltip;
		if (tooltip != null && tooltip.Length != 0)
		{
			Vector2 mouse = Event.current.mousePosition;
			GUI.Box(new Rect(mouse.x + 16f, mouse.y + 16f, tooltip.Length * 7f + 16f, 24f), tooltip);
		}
	}

	/// <summary>
	/// Saves a screenshot at the end of the frame into the Screenshots folder beside the data
	/// folder: the screen as it is with the GUI, or else the main camera alone rendered at the
	/// screenshot size from the settings.
	/// </summary>
	public static IEnumerator TakeScreenshot(bool withGUI)
	{
		yield return new WaitForEndOfFrame();

		string path = Application.dataPath.Remove(Application.dataPath.LastIndexOf('/')) + "/Screenshots";
		if (!Directory.Exists(path))
		{
			Directory.CreateDirectory(path);
		}

		int width = withGUI ? Screen.width : SettingsManager.screenshotWidth;
		int height = withGUI ? Screen.height : SettingsManager.screenshotHeight;
		RenderTexture renderTexture = null;
		if (!withGUI)
		{
			renderTexture = new RenderTexture(width, height, 24);
			Camera.main.targetTexture = renderTexture;
			Camera.main.Render();
			Camera.main.targetTexture = null;
			RenderTexture.active = renderTexture;
		}

		Texture2D screenshot = new Texture2D(width, height, TextureFormat.RGB24, false);
		screenshot.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);

		if (renderTexture != null)
		{
			RenderTexture.active = null;
			UnityEngine.Object.DestroyImmediate(renderTexture);
		}

		string file = path + "/Screenshot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".png";
		File.WriteAllBytes(file, screenshot.EncodeToPNG());
		UnityEngine.Object.DestroyImmediate(screenshot);
		AllaNia.Log(LogLevel.Core, "Took screenshot to: " + file);

		if (SettingsManager.openScreenshotFolder)
		{
			Process.Start(path);
		}
	}
}
