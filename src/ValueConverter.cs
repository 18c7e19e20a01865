/*
 * Converts between the strings stored in settings files and typed values. ConvertType picks a
 * parser by target type. Strings lose their quotes; Unity structs and the preset types are read
 * from comma-separated lists in optional parentheses; enums are read by name; AnimatableValue<>
 * converts its inner type first; anything else goes through Convert.ChangeType. Modifier is the
 * writing side: it quotes strings, formats Rect with RectToString and uses ToString for everything
 * else. The list parsers share one rule: the part count must match exactly or FormatException is
 * thrown, while a number that fails to parse leaves that component 0.
 */
using System;
using System.Globalization;
using UnityEngine;

public static class ValueConverter
{
	/// <summary>
	/// Null text gives null for a reference type and InvalidCastException for a value type. A null
	/// target type with non-null text throws ArgumentNullException before any parsing.
	/// </summary>
	public static object ConvertType (string value, Type conversionType)
	{
		if (value == null)
		{
			if (conversionType != null && conversionType.IsValueType)
				throw new InvalidCastException ("Null object can not be converted to a value type.");
			return null;
		}
		if (value != null && conversionType == null)
		{
			throw new ArgumentNullException ("conversionType");
		}
		// String targets have surrounding double quotes removed through
		// Utilities.RemoveLeadingAndTrailingChar, the counterpart of the quotes that Modifier
		// adds.
		if (conversionType == typeof(string))
		{
			return Utilities.RemoveLeadingAndTrailingChar (value, "\"");
		}
		if (value.GetType () == conversionType)
		{
			return value;
		}

		// Types are matched exactly, so a subclass of a preset type falls through to
		// Convert.ChangeType. That fallback covers numbers, bool and other IConvertible targets,
		// uses the current culture, and throws when the text does not fit.
		if (conversionType == typeof(Vector2))
			return ToVector2 (value);
		else if (conversionType == typeof(Vector3))
			return ToVector3 (value);
		else if (conversionType == typeof(Vector4))
			return ToVector4 (value);
		else if (conversionType == typeof(Rect))
			return ToRect (value);
		else if (conversionType == typeof(Quaternion))
			return ToQuaternion (value);
		else if (conversionType == typeof(Color))
			return ToColor (value);
		else if (conversionType.IsEnum)
			return ToEnum (conversionType, value);
		else if (conversionType.IsGenericType && conversionType.GetGenericTypeDefinition () == typeof(AnimatableValue<>))
			return ToAnimatableValue (conversionType, value);
		else if (conversionType == typeof(VoronoiPreset))
			return ToVoronoiPreset (value);
		else if (conversionType == typeof(PerlinPreset))
			return ToPerlinPreset (value);
		else if (conversionType == typeof(NormalizePreset))
			return ToNormalizePreset (value);
		else if (conversionType == typeof(FractalPreset))
			return ToFractalPreset (value);
		else if (conversionType == typeof(SmoothPreset))
			return ToSmoothPreset (value);
		else
			return Convert.ChangeType (value, conversionType);
	}

	/// <summary>
	/// Enum.Parse is case-sensitive here and throws ArgumentException for an unknown name; numeric
	/// text and comma-joined flag names are also accepted.
	/// </summary>
	public static object ToEnum (Type conversionType, string value)
	{
		return Enum.Parse (conversionType, value);
	}

	/// <summary>
	/// For AnimatableValue&lt;float&gt; and "2.5", the text becomes 2.5f and is passed to a
	/// constructor taking one float. Without such a constructor, Activator.CreateInstance throws.
	/// </summary>
	public static object ToAnimatableValue (Type conversionType, string value)
	{
		Type underlyingType = conversionType.GetGenericArguments()[0];
		return Activator.CreateInstance(conversionType, new object[] { ConvertType(value, underlyingType) });
	}

	/// <summary>
	/// Leading '(' and trailing ')' characters are trimmed and the rest is split on commas. "(1.5,
	/// -2)" gives (1.5, -2), "1.5,-2" works too, and "(1.5, x)" gives (1.5, 0). Components are
	/// parsed with the invariant culture.
	/// </summary>
	public static object ToVector2 (string value)
	{
		Vector2 vec = new Vector2 ();
		value = value.TrimStart(new char[] { '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split (',');
		
		if (vals.Length == 2)
		{
			float result;
			if (float.TryParse (vals [0].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.x = result;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.y = result;
		}
		else
			throw new FormatException ("Vector2 parsing parameter not equal to 2 components");

		return vec;
	}

	/// <summary>
	/// Text order is name, priority, blend type, slope type, seed, min, max, fq, which differs from
	/// the constructor's order. A name containing a comma changes the part count and fails. The two
	/// enum parts throw when unknown, while the numbers fall back to 0.
	/// </summary>
	public static object ToVoronoiPreset (string value)
	{
		VoronoiPreset preset = null;
		value = value.TrimStart (new char[] { '(' });
		value = value.TrimEnd (new char[] { ')' });

		string[] vals = value.Split (',');
		if (vals.Length == 8)
		{
			float fResult;
			int iResult;
			string name = vals [0].Trim ();
			float priority = 0.0f;
			int seed = 0;
			float min = 0.0f;
			float max = 0.0f;
			float fq = 0.0f;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				priority = fResult;
			PresetBase.BlendType blendType = (PresetBase.BlendType)Enum.Parse (typeof(PresetBase.BlendType), vals [2].Trim ());
			VoronoiGenerator.SlopeType slopeType = (VoronoiGenerator.SlopeType)Enum.Parse (typeof(VoronoiGenerator.SlopeType), vals [3].Trim ());
			if (int.TryParse (vals [4].Trim (), out iResult))
				seed = iResult;
			if (float.TryParse (vals [5].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				min = fResult;
			if (float.TryParse (vals [6].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				max = fResult;
			if (float.TryParse (vals [7].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				fq = fResult;
			preset = new VoronoiPreset (name, slopeType, seed, min, max, fq, priority, blendType);
		}
		else
			throw new FormatException ("VoronoiPreset parsing parameter not equal to 8 components");

		return preset;
	}

	/// <summary>
	/// Text order is name, priority, blend type, seed, fq, octave count. Seed and octave count
	/// parse as integers, so "3.0" leaves them 0.
	/// </summary>
	public static object ToPerlinPreset (string value)
	{
		PerlinPreset preset = null;
		value = value.TrimStart (new char[] { '(' });
		value = value.TrimEnd (new char[] { ')' });

		string[] vals = value.Split (',');
		if (vals.Length == 6)
		{
			float fResult;
			int iResult;
			string name = vals [0].Trim ();
			float priority = 0.0f;
			int seed = 0;
			float fq = 0.0f;
			int octaveCount = 0;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				priority = fResult;
			PresetBase.BlendType blendType = (PresetBase.BlendType)Enum.Parse (typeof(PresetBase.BlendType), vals [2].Trim ());
			if (int.TryParse (vals [3].Trim (), out iResult))
				seed = iResult;
			if (float.TryParse (vals [4].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				fq = fResult;
			if (int.TryParse (vals [5].Trim (), out iResult))
				octaveCount = iResult;
			preset = new PerlinPreset (name, seed, fq, octaveCount, priority, blendType);
		}
		else
			throw new FormatException ("PerlinPreset parsing parameter not equal to 6 components");
		
		return preset;
	}

	/// <summary>
	/// Text order is name, priority, blend type, min, max.
	/// </summary>
	public static object ToNormalizePreset (string value)
	{
		NormalizePreset preset = null;
		value = value.TrimStart (new char[] { '(' });
		value = value.TrimEnd (new char[] { ')' });
		
		string[] vals = value.Split (',');
		if (vals.Length == 5)
		{
			float fResult;
			string name = vals [0].Trim ();
			float priority = 0.0f;
			float min = 0.0f;
			float max = 0.0f;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				priority = fResult;
			PresetBase.BlendType blendType = (PresetBase.BlendType)Enum.Parse (typeof(PresetBase.BlendType), vals [2].Trim ());
			if (float.TryParse (vals [3].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				min = fResult;
			if (float.TryParse (vals [4].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				max = fResult;
			preset = new NormalizePreset (name, min, max, priority, blendType);
		}
		else
			throw new FormatException ("NormalizePreset parsing parameter not equal to 5 components");
		
		return preset;
	}

	/// <summary>
	/// Text order is name, priority, blend type, maxHeight.
	/// </summary>
	public static object ToFractalPreset (string value)
	{
		FractalPreset preset = null;
		value = value.TrimStart (new char[] { '(' });
		value = value.TrimEnd (new char[] { ')' });
		
		string[] vals = value.Split (',');
		if (vals.Length == 4)
		{
			float fResult;
			string name = vals [0].Trim ();
			float priority = 0.0f;
			float maxHeight = 0.0f;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				priority = fResult;
			PresetBase.BlendType blendType = (PresetBase.BlendType)Enum.Parse (typeof(PresetBase.BlendType), vals [2].Trim ());
			if (float.TryParse (vals [3].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				maxHeight = fResult;
			preset = new FractalPreset (name, maxHeight, priority, blendType);
		}
		else
			throw new FormatException ("FractalPreset parsing parameter not equal to 4 components");
		
		return preset;
	}

	/// <summary>
	/// Text order is name, priority, blend type, neighbourhood, iterations. The neighbourhood must
	/// name a SmoothGenerator.Neighbourhood value, or Enum.Parse throws.
	/// </summary>
	public static object ToSmoothPreset (string value)
	{
		SmoothPreset preset = null;
		value = value.TrimStart (new char[] { '(' });
		value = value.TrimEnd (new char[] { ')' });
		
		string[] vals = value.Split (',');
		if (vals.Length == 5)
		{
			float fResult;
			int iResult;
			string name = vals [0].Trim ();
			float priority = 0.0f;
			int iterations = 0;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out fResult))
				priority = fResult;
			PresetBase.BlendType blendType = (PresetBase.BlendType)Enum.Parse (typeof(PresetBase.BlendType), vals [2].Trim ());
			SmoothGenerator.Neighbourhood neighbourhood = (SmoothGenerator.Neighbourhood)Enum.Parse (typeof(SmoothGenerator.Neighbourhood), vals [3].Trim ());
			if (int.TryParse (vals [4].Trim (), out iResult))
				iterations = iResult;
			preset = new SmoothPreset (name, neighbourhood, iterations, priority, blendType);
		}
		else
			throw new FormatException ("SmoothPreset parsing parameter not equal to 5 components");
		
		return preset;
	}

	/// <summary>
	/// Same scheme as ToVector2 with three parts: "(0, 1, 2)" gives (0, 1, 2), while "(0, 1)"
	/// throws FormatException.
	/// </summary>
	public static object ToVector3 (string value)
	{
		Vector3 vec = new Vector3 ();
		value = value.TrimStart(new char[] { '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split (',');

		if (vals.Length == 3)
		{
			float result;
			if (float.TryParse (vals [0].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.x = result;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.y = result;
			if (float.TryParse (vals [2].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.z = result;
		}
		else
			throw new FormatException ("Vector3 parsing parameter not equal to 3 components");
		
		return vec;
	}

	/// <summary>
	/// Same scheme with four parts, read as x, y, z, w.
	/// </summary>
	public static object ToVector4 (string value)
	{
		Vector4 vec = new Vector4 ();
		value = value.TrimStart(new char[] { '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split (',');
		
		if (vals.Length == 4)
		{
			float result;
			if (float.TryParse (vals [0].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.x = result;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.y = result;
			if (float.TryParse (vals [2].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.z = result;
			if (float.TryParse (vals [3].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				vec.w = result;
		}
		else
			throw new FormatException ("Vector4 parsing parameter not equal to 4 components");
		
		return vec;
	}

	/// <summary>
	/// Parts are stored as x, y, z, w directly, with no normalization.
	/// </summary>
	public static object ToQuaternion(string value)
	{
		Quaternion quat = new Quaternion();
		value = value.TrimStart(new char[] { '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split(',');

		if (vals.Length == 4)
		{
			float result;
			if (float.TryParse (vals[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				quat.x = result;
			if (float.TryParse (vals[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				quat.y = result;
			if (float.TryParse (vals[2].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				quat.z = result;
			if (float.TryParse (vals[3].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				quat.w = result;
		}
		else
			throw new FormatException("Quaternion parsing parameter not equal to 4 components");

		return quat;
	}

	/// <summary>
	/// Any run of leading R, G, B, A and '(' characters is trimmed. So "RGBA(1.000, 0.500, 0.000,
	/// 1.000)" gives (1, 0.5, 0, 1), and so does "(1, 0.5, 0, 1)". Exactly four parts are needed,
	/// so three-part text throws.
	/// </summary>
	public static object ToColor (string value)
	{
		Color col = new Color ();
		value = value.TrimStart(new char[] { 'R', 'G', 'B', 'A', '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split (',');

		if (vals.Length == 4)
		{
			float result;
			if (float.TryParse (vals [0].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				col.r = result;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				col.g = result;
			if (float.TryParse (vals [2].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				col.b = result;
			if (float.TryParse (vals [3].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				col.a = result;
		}
		else
			throw new FormatException ("Color parsing parameter not equal to 4 components");

		return col;
	}

	/// <summary>
	/// Parts are read as x, y, width, height, the order that RectToString writes.
	/// </summary>
	public static object ToRect (string value)
	{
		Rect rect = new Rect ();
		value = value.TrimStart(new char[] { '(' });
		value = value.TrimEnd(new char[] { ')' });
		string[] vals = value.Split (',');

		if (vals.Length == 4)
		{
			float result;
			if (float.TryParse (vals [0].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				rect.xMin = result;
			if (float.TryParse (vals [1].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				rect.yMin = result;
			if (float.TryParse (vals [2].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				rect.width = result;
			if (float.TryParse (vals [3].Trim (), NumberStyles.Float, CultureInfo.InvariantCulture, out result))
				rect.height = result;
		}
		else
			throw new FormatException ("Rect parsing parameter not equal to 4 components");

		return rect;
	}

	/// <summary>
	/// Formats with the invariant culture so that ToRect can read it back: a Rect at (0, 10) sized
	/// 100 by 50 gives "(0, 10, 100, 50)".
	/// </summary>
	public static string RectToString(Rect r)
	{
		return "(" + r.xMin.ToString (CultureInfo.InvariantCulture) + ", " + r.yMin.ToString (CultureInfo.InvariantCulture) + ", " + r.width.ToString (CultureInfo.InvariantCulture) + ", " + r.height.ToString (CultureInfo.InvariantCulture) + ")";
	}

	/// <summary>
	/// Strings are wrapped in double quotes, Rect uses RectToString, and everything else uses its
	/// own ToString. A null argument throws NullReferenceException.
	/// </summary>
	public static string Modifier (object str)
	{
		if (str is string)
			return "\"" + str.ToString () + "\"";
		else if (str is Rect)
			return RectToString ((Rect)str);
		else
			return str.ToString();
	}
}
