/*
 * Converts JsonObject values to UTF-8 JSON bytes and back.
 */
using System;
using System.Text;
using SimpleJson;

namespace LanveLio
{
	sealed class Serializer
	{
		public static byte[] SerializeFromJson(JsonObject obj)
		{
			string json = SimpleJson.SimpleJson.SerializeObject(obj);
			return Encoding.UTF8.GetBytes(json);
		}
		
		/// <summary>
		/// Any failure, including a top-level value that is not an object and so fails the cast, is
		/// caught and logged with the decoded text. It is then returned through error with a false
		/// result.
		/// </summary>
		public static bool TryDeserializeToJson(byte[] data, out JsonObject json, out Exception error)
		{
			var text = string.Empty;
			try
			{
				text = Encoding.UTF8.GetString(data);
				json = (JsonObject)SimpleJson.SimpleJson.DeserializeObject(text);
				error = null;
			}
			catch (Exception ex)
			{
				Log.Warning(ex.Message);
				Log.Warning("JSON: " + text);
				json = null;
				error = ex;
			}
			return error == null;
		}
	}
}
