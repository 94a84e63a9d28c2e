// Stand-in for the ad server that the plug-in talks to: it answers the requests of ApiClient
// from what each request carries, on 127.0.0.1 at the port from its command line, and accepts
// one app id and signature. Its images are blank placeholder PNGs.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.IO.Hashing;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;

public sealed class AdServer
{
	static readonly string[] s_DisplayClasses = { "phone", "tablet", "desktop" };
	static readonly string[] s_Orientations = { "portrait", "landscape" };

	readonly HttpListener m_Listener = new HttpListener();
	readonly string m_Authorization;
	readonly HashSet<string> m_Sources = new HashSet<string>();
	readonly HashSet<string> m_Interstitials = new HashSet<string>();

	public static void Main(string[] args)
	{
		if (args.Length != 3)
		{
			Console.Error.WriteLine("usage: AdServer PORT APP_ID APP_SIGNATURE");
			Environment.Exit(2);
		}
		new AdServer(int.Parse(args[0]), args[1], args[2]).Start();
		Console.WriteLine("Ad server stand-in listening on http://127.0.0.1:{0}/", args[0]);
		Thread.Sleep(Timeout.Infinite);
	}

	public AdServer(int port, string appId, string appSignature)
	{
		m_Listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(appId + ":" + appSignature));
	}

	/// <summary>
	/// Serves the requests one at a time on a background thread.
	/// </summary>
	public void Start()
	{
		m_Listener.Start();
		var thread = new Thread(() =>
		{
			while (true)
			{
				Serve(m_Listener.GetContext());
			}
		});
		thread.IsBackground = true;
		thread.Start();
	}

	void Serve(HttpListenerContext context)
	{
		var request = context.Request;
		var path = request.Url.AbsolutePath.Trim('/');
		var parts = path.Split('/');
		var host = "http://" + request.Url.Authority + "/";
		var status = 200;
		byte[] body;
		string requestBody;
		using (var reader = new StreamReader(request.InputStream))
		{
			requestBody = reader.ReadToEnd();
		}

		try
		{
			if (request.HttpMethod == "GET" && parts.Length == 2 && parts[0] == "images" && ImageSize(parts[1]) != null)
			{
				var size = ImageSize(parts[1]);
				body = Png(size[0], size[1]);
				context.Response.ContentType = "image/png";
			}
			else if (request.Headers["Authorization"] != m_Authorization)
			{
				status = 401;
				body = Error("Unknown app id or wrong app signature", "Authorization");
			}
			else if (request.HttpMethod == "POST" && path == "service/sources")
			{
				JsonDocument.Parse(requestBody).Dispose();
				var sourceId = Guid.NewGuid().ToString("N");
				m_Sources.Add(sourceId);
				body = Json(new Dictionary<string, object> { { "source_id", sourceId } });
			}
			else if (request.HttpMethod == "GET" && parts.Length == 4 && parts[1] == "sources" && parts[3] == "interstitial")
			{
				if (!m_Sources.Contains(parts[2]))
				{
					status = 404;
					body = Error("Unknown source", parts[2]);
				}
				else
				{
					var interstitialId = Guid.NewGuid().ToString("N");
					m_Interstitials.Add(interstitialId);
					body = Json(Interstitial(host, interstitialId));
				}
			}
			else if (request.HttpMethod == "PUT" && parts.Length == 4 && parts[1] == "interstitials" && (parts[3] == "impression" || parts[3] == "click"))
			{
				if (!m_Interstitials.Contains(parts[2]))
				{
					status = 404;
					body = Error("Unknown interstitial", parts[2]);
				}
				else
				{
					using (var json = JsonDocument.Parse(requestBody))
					{
						Console.WriteLine("Event {0} of interstitial {1} from source {2}", json.RootElement.GetProperty("event").GetString(), parts[2], json.RootElement.GetProperty("source_id").GetString());
					}
					body = Json(new Dictionary<string, object> { { "status", "ok" } });
				}
			}
			else
			{
				status = 404;
				body = Error("Not found", request.HttpMethod + " " + path);
			}
		}
		catch (Exception ex)
		{
			status = 400;
			body = Error("Bad request", ex.Message);
		}

		Console.WriteLine("{0} /{1} -> {2}", request.HttpMethod, path, status);
		context.Response.StatusCode = status;
		context.Response.OutputStream.Write(body, 0, body.Length);
		context.Response.Close();
	}

	/// <summary>
	/// One creative for each display class and orientation, its images back on this server.
	/// </summary>
	static Dictionary<string, object> Interstitial(string host, string interstitialId)
	{
		var creatives = new List<object>();
		foreach (var displayClass in s_DisplayClasses)
		{
			foreach (var orientation in s_Orientations)
			{
				var creative = new Dictionary<string, object> { { "display_class", displayClass }, { "orientation", orientation }, { "scale", 2 } };
				foreach (var part in new[] { "base", "frame", "close" })
				{
					creative[part] = new Dictionary<string, object> { { "url", host + "images/" + displayClass + "-" + orientation + "-" + part + ".png" } };
				}
				creatives.Add(creative);
			}
		}
		return new Dictionary<string, object> { { "id", interstitialId }, { "target_url", host + "landing/" + interstitialId }, { "creatives", creatives } };
	}

	/// <summary>
	/// The pixel size of an image named displayClass-orientation-part.png, or null. At scale 2
	/// each frame fits a 1024x768 screen in its orientation; the base is 60 pixels smaller each
	/// way and the close image is 60 square.
	/// </summary>
	static int[] ImageSize(string name)
	{
		var parts = name.Split('-', '.');
		var displayClass = Array.IndexOf(s_DisplayClasses, parts[0]);
		if (parts.Length != 4 || parts[3] != "png" || displayClass < 0 || Array.IndexOf(s_Orientations, parts[1]) < 0)
		{
			return null;
		}
		var size = new[] { new[] { 960, 640 }, new[] { 1600, 1200 }, new[] { 1800, 1350 } }[displayClass];
		var landscape = parts[1] == "landscape";
		switch (parts[2])
		{
		case "frame":
			return landscape ? size : new[] { size[1], size[0] };
		case "base":
			return landscape ? new[] { size[0] - 60, size[1] - 60 } : new[] { size[1] - 60, size[0] - 60 };
		case "close":
			return new[] { 60, 60 };
		default:
			return null;
		}
	}

	static byte[] Error(string message, string detail)
	{
		return Json(new Dictionary<string, object> { { "message", message }, { "details", new[] { detail } } });
	}

	static byte[] Json(object value)
	{
		return JsonSerializer.SerializeToUtf8Bytes(value);
	}

	/// <summary>
	/// A blank 8-bit greyscale PNG.
	/// </summary>
	static byte[] Png(int width, int height)
	{
		var header = new byte[13];
		WriteInt(header, 0, width);
		WriteInt(header, 4, height);
		header[8] = 8;
		var pixels = new MemoryStream();
		using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal))
		{
			zlib.Write(new byte[(width + 1) * height]);
		}
		var png = new MemoryStream();
		png.Write(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A });
		WriteChunk(png, "IHDR", header);
		WriteChunk(png, "IDAT", pixels.ToArray());
		WriteChunk(png, "IEND", new byte[0]);
		return png.ToArray();
	}

	static void WriteChunk(Stream stream, string type, byte[] data)
	{
		var chunk = new byte[data.Length + 8];
		WriteInt(chunk, 0, data.Length);
		Encoding.ASCII.GetBytes(type, 0, 4, chunk, 4);
		data.CopyTo(chunk, 8);
		stream.Write(chunk);
		var crc = new byte[4];
		WriteInt(crc, 0, (int)Crc32.HashToUInt32(new ReadOnlySpan<byte>(chunk, 4, data.Length + 4)));
		stream.Write(crc);
	}

	static void WriteInt(byte[] buffer, int offset, int value)
	{
		buffer[offset] = (byte)(value >> 24);
		buffer[offset + 1] = (byte)(value >> 16);
		buffer[offset + 2] = (byte)(value >> 8);
		buffer[offset + 3] = (byte)value;
	}
}
