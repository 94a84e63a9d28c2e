// Stand-in for the game engine's UnityEngine assembly: the device, the engine's services and the
// drawing calls, with only the members that the plug-in calls. The setters are the host's part:
// they give the values that a device would.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum RuntimePlatform { OSXEditor, WindowsEditor, IPhonePlayer, Android, LinuxPlayer }

	public enum DeviceType { Unknown, Handheld, Console, Desktop }

	public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

	public enum DeviceOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight }

	public sealed class Application
	{
		public static RuntimePlatform platform { get; set; }
		public static string unityVersion { get; set; } = "4.3.4f1";
		public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "UnityEngine");

		public static bool isEditor
		{
			get { return platform == RuntimePlatform.OSXEditor || platform == RuntimePlatform.WindowsEditor; }
		}

		/// <summary>
		/// There is no browser: the url is printed.
		/// </summary>
		public static void OpenURL(string url)
		{
			Console.WriteLine("Application.OpenURL: " + url);
		}
	}

	public sealed class SystemInfo
	{
		public static string deviceModel { get; set; } = "Stand-in device";
		public static string deviceUniqueIdentifier { get; set; } = Guid.NewGuid().ToString("N");
		public static string operatingSystem { get; set; } = RuntimeInformation.OSDescription;
		public static DeviceType deviceType { get; set; } = DeviceType.Desktop;
	}

	public sealed class Screen
	{
		public static int width { get; set; } = 1024;
		public static int height { get; set; } = 768;
		/// <summary>
		/// Zero when unknown.
		/// </summary>
		public static float dpi { get; set; }
		public static ScreenOrientation orientation { get; set; }
	}

	public sealed class Input
	{
		public static DeviceOrientation deviceOrientation { get; set; }
	}

	public sealed class Time
	{
		public static float timeScale { get; set; } = 1f;
	}

	public sealed class TextAsset : Object
	{
		public string text { get; private set; }

		internal TextAsset(string text)
		{
			this.text = text;
		}
	}

	public sealed class Resources
	{
		/// <summary>
		/// Loads a TextAsset from the file named path, with any extension, in the Resources
		/// folder beside the program; null when there is none.
		/// </summary>
		public static Object Load(string path, Type systemTypeInstance)
		{
			var folder = Path.Combine(AppContext.BaseDirectory, "Resources");
			if (systemTypeInstance.IsAssignableFrom(typeof(TextAsset)) && Directory.Exists(folder))
			{
				foreach (var file in Directory.GetFiles(folder, path + ".*"))
				{
					return new TextAsset(File.ReadAllText(file));
				}
			}
			return null;
		}
	}

	/// <summary>
	/// The engine's log, written to standard error.
	/// </summary>
	public sealed class Debug
	{
		public static void Log(object message)
		{
			Console.Error.WriteLine(message);
		}

		public static void LogWarning(object message)
		{
			Console.Error.WriteLine("Warning: " + message);
		}

		public static void LogError(object message)
		{
			Console.Error.WriteLine("Error: " + message);
		}
	}

	public struct Mathf
	{
		public static float Sqrt(float f)
		{
			return (float) Math.Sqrt(f);
		}

		public static float Pow(float f, float p)
		{
			return (float) Math.Pow(f, p);
		}
	}

	public class UnityException : Exception
	{
		public UnityException(string message) : base(message) {}
	}

	[AttributeUsage(AttributeTargets.Class)]
	public sealed class AddComponentMenu : Attribute
	{
		public AddComponentMenu(string menuName) {}
	}

	public struct Rect
	{
		public float x, y, width, height;

		public Rect(float x, float y, float width, float height)
		{
			this.x = x;
			this.y = y;
			this.width = width;
			this.height = height;
		}
	}

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public sealed class Texture2D : Texture
	{
		public Texture2D(int width, int height)
		{
			this.width = width;
			this.height = height;
		}

		/// <summary>
		/// Takes the size from the PNG header; nothing is decoded. False for data that is not PNG.
		/// </summary>
		public bool LoadImage(byte[] data)
		{
			if (data == null || data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G')
			{
				return false;
			}
			width = ReadInt(data, 16);
			height = ReadInt(data, 20);
			return true;
		}

		static int ReadInt(byte[] data, int offset)
		{
			return data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3];
		}
	}

	/// <summary>
	/// Immediate-mode drawing, called from OnGUI. Nothing is drawn; a button answers a tap.
	/// </summary>
	public sealed class GUI
	{
		internal static bool s_Tapped;
		internal static float s_TapX, s_TapY;

		public static void DrawTexture(Rect position, Texture image)
		{
		}

		/// <summary>
		/// True when this frame's tap falls inside position; the first such button takes the tap.
		/// </summary>
		public static bool Button(Rect position, Texture image)
		{
			if (s_Tapped && s_TapX >= position.x && s_TapX < position.x + position.width &&
				s_TapY >= position.y && s_TapY < position.y + position.height)
			{
				s_Tapped = false;
				return true;
			}
			return false;
		}
	}
}
