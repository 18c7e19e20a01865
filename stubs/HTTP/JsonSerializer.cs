// Stand-in for the HTTP library's JSON reader (HTTP.JsonSerializer): fills an object's public
// fields from a JSON text, nested classes, lists and dictionaries included. The parsing is handed
// to .NET's System.Text.Json.
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace HTTP
{
	public class JsonSerializer
	{
		private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
		{
			IncludeFields = true,
			NumberHandling = JsonNumberHandling.AllowReadingFromString,
		};

		/// <summary>Sets the public fields of target from a JSON object (a field the object does not
		/// name gets its default). Throws on text that is not JSON or does not fit the fields.</summary>
		public static void Decode(object target, string json)
		{
			object decoded = System.Text.Json.JsonSerializer.Deserialize(json, target.GetType(), s_options);
			if (decoded == null)
				return;
			foreach (FieldInfo field in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
				field.SetValue(target, field.GetValue(decoded));
		}
	}
}
