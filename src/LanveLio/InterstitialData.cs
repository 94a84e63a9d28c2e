/*
 * Parses the server's interstitial JSON into its id, its target url and a dictionary of creatives
 * keyed by display class and orientation, then finds the creative that fits the current device.
 * GetKey builds the key both when parsing and in GetCreative, so the two always look up the same
 * form. Custom binary serialization writes the dictionary as a count followed by numbered key and
 * creative pairs. Dispose disposes every creative and then empties the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SimpleJson;
using UnityEngine;

namespace LanveLio
{
	/// <summary>
	/// An interstitial as the server sends it: its creatives, keyed by display class and
	/// orientation.
	/// </summary>
	[Serializable]
	internal sealed class InterstitialData : ISerializable, IDisposable
	{
		public string interstitialId { get; private set; }
		public string targetUrl { get; private set; }
		public IDictionary<string, CreativeData> creatives;

		/// <summary>
		/// All images of all creatives.
		/// </summary>
		public int numImages
		{
			get
			{
				var count = 0;
				// Zero when there are no creatives.
				foreach (var creative in creatives.Values)
				{
					count += creative.numImages;
				}
				return count;
			}
		}

		/// <summary>
		/// Throws ArgumentException when id, target_url or creatives is absent or null; a value of
		/// another JSON type fails its cast instead.
		/// </summary>
		public InterstitialData(JsonObject json)
		{
			if (!json.ContainsKey("id") || json["id"] == null)
			{
				throw new ArgumentException("Missing interstitial id field");
			}
			interstitialId = (string)json["id"];

			if (!json.ContainsKey("target_url") || json["target_url"] == null)
			{
				throw new ArgumentException("Missing interstitial target url field");
			}
			targetUrl = (string)json["target_url"];

			object creativesObj;
			if (!json.TryGetValue("creatives", out creativesObj) || creativesObj == null)
			{
				throw new ArgumentException("Missing interstitial creatives field");
			}
			creatives = new Dictionary<string, CreativeData>();
			foreach (var creativeObj in (JsonArray)creativesObj)
			{
				var creative = new CreativeData((JsonObject)creativeObj);
				// Two creatives with the same display class and orientation give the same key, so
				// only the last of them is kept.
				creatives[GetKey(creative.displayClass, creative.orientation)] = creative;
			}
		}

		/// <summary>
		/// The creative for this device's display class and the given orientation, or null.
		/// </summary>
		public CreativeData GetCreative(ScreenOrientation screenOrientation, DeviceOrientation deviceOrientation)
		{
			CreativeData creative;
			// The key matches only when Util.displayClass is spelled exactly as the creatives'
			// display classes are; otherwise the result is null.
			creatives.TryGetValue(GetKey(Util.displayClass, CreativeData.GetOrientation(screenOrientation, deviceOrientation)), out creative);
			return creative;
		}

		public InterstitialData(SerializationInfo info, StreamingContext context)
		{
			interstitialId = info.GetString("interstitialId");
			targetUrl = info.GetString("targetUrl");
			creatives = new Dictionary<string, CreativeData>();
			// Reads back exactly the count pairs that GetObjectData wrote.
			var count = info.GetInt32("count");
			for (var i = 0; i < count; i++)
			{
				creatives[info.GetString("key" + i)] = (CreativeData)info.GetValue("creative" + i, typeof(CreativeData));
			}
		}

		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			info.AddValue("interstitialId", interstitialId);
			info.AddValue("targetUrl", targetUrl);
			info.AddValue("count", creatives.Count);
			var i = 0;
			// i rises by one with each pair, so the names come out as key0 and creative0, then
			// key1 and creative1, and so on.
			foreach (var creative in creatives)
			{
				info.AddValue("key" + i, creative.Key);
				info.AddValue("creative" + i++, creative.Value, typeof(CreativeData));
			}
		}

		public void Dispose()
		{
			if (creatives != null)
			{
				foreach (var creative in creatives.Values)
				{
					creative.Dispose();
				}
				// Cleared after disposing, so a second Dispose finds nothing left to dispose.
				creatives.Clear();
			}
		}

		private static string GetKey(string displayClass, CreativeOrientation orientation)
		{
			// The orientation enters by its enum name: a display class of tablet with Landscape
			// gives tablet/Landscape.
			return displayClass + "/" + orientation;
		}
	}
}
