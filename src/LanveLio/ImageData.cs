/*
 * Holds one named image of a creative: the url read from its JSON object, and bytes set later
 * through data. Custom binary serialization writes all three members, so a serialized copy keeps
 * bytes already downloaded.
 */
using System;
using System.Runtime.Serialization;
using SimpleJson;

namespace LanveLio
{
	/// <summary>
	/// One image of a creative: its url, and its bytes once downloaded.
	/// </summary>
	[Serializable]
	internal sealed class ImageData : ISerializable, IDisposable
	{
		public string name { get; private set; }
		public string url { get; private set; }
		public byte[] data { get; set; }

		/// <summary>
		/// Throws ArgumentException when url is absent or null; a url of another JSON type fails
		/// the cast with InvalidCastException instead.
		/// </summary>
		public ImageData(string name, JsonObject json)
		{
			this.name = name;
			if (!json.ContainsKey("url") || json["url"] == null)
			{
				throw new ArgumentException("Missing image url field");
			}
			url = (string)json["url"];
		}

		/// <summary>
		/// Serialization constructor; its key names must match those that GetObjectData writes.
		/// </summary>
		public ImageData(SerializationInfo info, StreamingContext context)
		{
			name = info.GetString("name");
			url = info.GetString("url");
			data = (byte[])info.GetValue("data", typeof(byte[]));
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("name", name);
			info.AddValue("url", url);
			info.AddValue("data", data, typeof(byte[]));
		}

		/// <summary>
		/// Only drops the bytes; name and url stay set.
		/// </summary>
		public void Dispose()
		{
			data = null;
		}
	}
}
