// Stand-in for the SimpleJson library, which no registry here serves: only the members that the
// plug-in calls. Parsing and writing are handed on to System.Text.Json.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace SimpleJson
{
	/// <summary>
	/// A JSON object: a string-keyed dictionary whose ToString is its JSON.
	/// </summary>
	public class JsonObject : Dictionary<string, object>
	{
		public override string ToString()
		{
			return SimpleJson.SerializeObject(this);
		}
	}

	public class JsonArray : List<object>
	{
	}

	public static class SimpleJson
	{
		public static string SerializeObject(object json)
		{
			return JsonSerializer.Serialize(json);
		}

		/// <summary>
		/// Objects come back as JsonObject, arrays as JsonArray, integers as long and other
		/// numbers as double. Throws on text that is not JSON.
		/// </summary>
		public static object DeserializeObject(string json)
		{
			using (var document = JsonDocument.Parse(json))
			{
				return ToObject(document.RootElement);
			}
		}

		public static bool TryDeserializeObject(string json, out object obj)
		{
			try
			{
				obj = DeserializeObject(json);
				return true;
			}
			catch (Exception)
			{
				obj = null;
				return false;
			}
		}

		static object ToObject(JsonElement element)
		{
			switch (element.ValueKind)
			{
			case JsonValueKind.Object:
				var obj = new JsonObject();
				foreach (var property in element.EnumerateObject())
				{
					obj[property.Name] = ToObject(property.Value);
				}
				return obj;
			case JsonValueKind.Array:
				var array = new JsonArray();
				foreach (var item in element.EnumerateArray())
				{
					array.Add(ToObject(item));
				}
				return array;
			case JsonValueKind.String:
				return element.GetString();
			case JsonValueKind.Number:
				long integer;
				if (element.TryGetInt64(out integer))
				{
					return integer;
				}
				return element.GetDouble();
			case JsonValueKind.True:
				return true;
			case JsonValueKind.False:
				return false;
			default:
				return null;
			}
		}
	}
}
