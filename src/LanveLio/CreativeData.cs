/*
 * Holds one ad creative parsed from JSON: its display class, orientation, scale and three images
 * (body, frame and close). The images are kept both as properties and in the images dictionary,
 * and missing or invalid fields throw ArgumentException during parsing. Static members decide
 * which creative orientation the screen supports, with an override for emulation, and ApiClient
 * reads that value once to filter creatives. The type also round-trips through ISerializable and
 * releases its images on Dispose, after which parsing and serializing throw.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using SimpleJson;
using UnityEngine;
using BrinoRo;

namespace LanveLio
{
	[Serializable]
	internal sealed class CreativeData : ISerializable, IDisposable
	{
		public const int kDefaultNumImages = 3;
		public const float kDefaultCreativeScale = 2f;

		public string displayClass { get; private set; }
		public CreativeOrientation orientation { get; private set; }
		public float scale { get; set; }
		public IDictionary<string, ImageData> images;

		public ImageData body { get; private set; }
		public ImageData frame { get; private set; }
		public ImageData close { get; private set; }
		
		private bool m_Disposed = false;

		public int numImages
		{
			// Counts dictionary entries, so it is 3 after a full parse. It throws once Dispose has
			// set images to null.
			get { return images.Count; }
		}
		
		public CreativeData(JsonObject json)
		{
			FromJson(json);
		}

		public void FromJson(JsonObject json)
		{
			CheckDisposed();
			
			// Fields are assigned as they are checked, so a throw partway through leaves the
			// earlier ones set.
			if (!json.ContainsKey("display_class") || json["display_class"] == null)
			{
				throw new ArgumentException("Missing creative display class field");
			}
			displayClass = (string)json["display_class"];

			if (!json.ContainsKey("orientation") || json["orientation"] == null)
			{
				throw new ArgumentException("Missing creative orientation field");
			}
			var orientation = (string)json["orientation"];
			switch (orientation)
			{
			case "portrait":
				this.orientation = CreativeOrientation.Portrait;
				break;
			case "landscape":
				this.orientation = CreativeOrientation.Landscape;
				break;
			default:
				throw new ArgumentException("Invalid creative orientation field " + orientation);
			}
			
			// Scale defaults to 2 when the key is absent; a key that is present but null converts
			// to 0 through Convert.ToSingle.
			scale = kDefaultCreativeScale;
			if (json.ContainsKey("scale"))
			{
				scale = Convert.ToSingle(json["scale"]);
			}
			
			images = new Dictionary<string, ImageData>(kDefaultNumImages);
			
			object imageObj;
			if (!json.TryGetValue("base", out imageObj) || imageObj == null)
			{
				throw new ArgumentException("Missing creative base field");
			}
			// The JSON key "base" is stored under the name "body".
			images["body"] = body = new ImageData("body", (JsonObject)imageObj);
			
			if (!json.TryGetValue("frame", out imageObj) || imageObj == null)
			{
				throw new ArgumentException("Missing creative frame field");
			}
			images["frame"] = frame = new ImageData("frame", (JsonObject)imageObj);
			
			if (!json.TryGetValue("close", out imageObj) || imageObj == null)
			{
				throw new ArgumentException("Missing creative close field");
			}
			images["close"] = close = new ImageData("close", (JsonObject)imageObj);
		}
		
		/// <summary>
		/// Set only by EmulateOrientation; once set, it overrides every later GetOrientation call.
		/// </summary>
		static CreativeOrientation? m_Orientation = null;
		
		/// <summary>
		/// Screen orientation wins, then device orientation, then portrait. For example, with
		/// AutoRotation on the screen and FaceUp on the device, neither switch matches and Portrait
		/// is returned.
		/// </summary>
		public static CreativeOrientation GetOrientation(ScreenOrientation screenOrientation, DeviceOrientation deviceOrientation)
		{
			if (m_Orientation.HasValue)
			{
				return m_Orientation.Value;
			}
			switch (screenOrientation)
			{
			case ScreenOrientation.LandscapeLeft:
			case ScreenOrientation.LandscapeRight:
				return CreativeOrientation.Landscape;
			case ScreenOrientation.Portrait:
			case ScreenOrientation.PortraitUpsideDown:
				return CreativeOrientation.Portrait;
			}
			switch (deviceOrientation)
			{
			case DeviceOrientation.LandscapeLeft:
			case DeviceOrientation.LandscapeRight:
				return CreativeOrientation.Landscape;
			case DeviceOrientation.Portrait:
			case DeviceOrientation.PortraitUpsideDown:
				return CreativeOrientation.Portrait;
			}
			// Defaulting to portrait orientation as fallback
			return CreativeOrientation.Portrait;
		}

		public static void EmulateOrientation()
		{
			// Set mock orientation based on the screen dimensions
			var screenAspect = (float)Screen.width / Screen.height;
			// A 1920×1080 screen gives 1.78 and Landscape; a square screen gives exactly 1 and so
			// Portrait.
			m_Orientation = screenAspect > 1f ? CreativeOrientation.Landscape : CreativeOrientation.Portrait;
		}

		public static CreativeOrientation? supportedOrientation
		{
			get
			{
				// Returns null for AutoRotation or Unknown, meaning both orientations are allowed.
				// This check runs before GetOrientation, so an emulated orientation has no effect
				// in those two states.
				return Screen.orientation != ScreenOrientation.AutoRotation && Screen.orientation != ScreenOrientation.Unknown ?
					GetOrientation(Screen.orientation, Input.deviceOrientation) : (CreativeOrientation?)null;
			}
		}

		/// <summary>
		/// Rebuilds the dictionary from the three stored images, so it matches what FromJson
		/// produces.
		/// </summary>
		public CreativeData(SerializationInfo info, StreamingContext context)
		{
			displayClass = info.GetString("displayClass");
			orientation = (CreativeOrientation)Enum.Parse(typeof(CreativeOrientation), info.GetString("orientation"));
			scale = info.GetSingle("scale");
			images = new Dictionary<string, ImageData>(CreativeData.kDefaultNumImages);
			images["body"] = body = (ImageData)info.GetValue("body", typeof(ImageData));
			images["frame"] = frame = (ImageData)info.GetValue("frame", typeof(ImageData));
			images["close"] = close = (ImageData)info.GetValue("close", typeof(ImageData));
		}
		
		[System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, SerializationFormatter = true)]
		public void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			CheckDisposed();
			info.AddValue("displayClass", displayClass);
			// Orientation is stored by enum name and parsed back by name in the serialization
			// constructor.
			info.AddValue("orientation", Enum.GetName(typeof(CreativeOrientation), orientation));
			info.AddValue("scale", scale);
			info.AddValue("body", body, typeof(ImageData));
			info.AddValue("frame", frame, typeof(ImageData));
			info.AddValue("close", close, typeof(ImageData));
		}

		public void Dispose()
		{
			// Calls after the first do nothing. Each image is disposed before the dictionary is
			// cleared and dropped.
			if (!m_Disposed)
			{
				displayClass = null;
				
				body = null;
				frame = null;
				close = null;
				if (images != null)
				{
					foreach (var imageData in images.Values)
					{
						imageData.Dispose();
					}
					images.Clear();
					images = null;
				}

				m_Disposed = true;
			}
		}

		private void CheckDisposed()
		{
			if (m_Disposed)
				throw new ObjectDisposedException("CreativeData already disposed");
		}
	}
}
