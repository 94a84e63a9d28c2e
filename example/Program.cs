// The start: a console program that plays the engine's part for a game that uses the plug-in. It
// sets the device, puts the Cloud.Ads component in the scene, runs frames, and calls one public
// entry for each command read from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using BrinoRo;
using UnityEngine;

static class Program
{
	/// <summary>
	/// Filled by the reader thread and drained by the main loop, so frames keep running while no
	/// input is waiting.
	/// </summary>
	static readonly BlockingCollection<string> s_Lines = new BlockingCollection<string>();
	/// <summary>
	/// Set by each callback through Print, cleared by Run before each command, and polled by
	/// WaitFor to tell when the command's result has come.
	/// </summary>
	static string s_LastCallback;

	static void Main()
	{
		Application.platform = RuntimePlatform.WindowsEditor;
		Application.unityVersion = "4.3.4f1";
		Screen.width = 1024;
		Screen.height = 768;
		new GameObject().AddComponent<Cloud.Ads>();

		Cloud.Ads.onStartSessionSuccess = () => Print("onStartSessionSuccess");
		Cloud.Ads.onStartSessionError = error => Print("onStartSessionError", error.Message);
		Cloud.Ads.onCacheInterstitialSuccess = id => Print("onCacheInterstitialSuccess", id);
		Cloud.Ads.onCacheInterstitialError = error => Print("onCacheInterstitialError", error.Message);
		Cloud.Ads.onShowInterstitialSuccess = id => Print("onShowInterstitialSuccess", id + " (timeScale " + Time.timeScale + ")");
		Cloud.Ads.onShowInterstitialError = error => Print("onShowInterstitialError", error.Message);
		Cloud.Ads.onHideInterstitialSuccess = id => Print("onHideInterstitialSuccess", id + " (timeScale " + Time.timeScale + ")");
		Cloud.Ads.onHideInterstitialError = error => Print("onHideInterstitialError", error.Message);

		// Console.ReadLine blocks, so input is read on its own thread and the main thread stays
		// free to run frames.
		var reader = new Thread(() =>
		{
			string line;
			while ((line = Console.ReadLine()) != null)
			{
				s_Lines.Add(line);
			}
			// At end of input this lets IsCompleted turn true once the queue is drained, which
			// ends the main loop.
			s_Lines.CompleteAdding();
		});
		reader.IsBackground = true;
		reader.Start();

		string command;
		while (!s_Lines.IsCompleted)
		{
			// TryTake does not wait: with no command queued, the loop only runs one frame and
			// checks again.
			if (s_Lines.TryTake(out command))
			{
				if (!Run(command.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries)))
				{
					return;
				}
			}
			RunFrames(1);
		}
	}

	/// <summary>
	/// Calls the command's entry, then runs frames until a callback of its own has come (so
	/// that the next command sees its result), and a few more for what follows it.
	/// </summary>
	static bool Run(string[] words)
	{
		if (words.Length == 0)
		{
			return true;
		}
		var argument = words.Length > 1 ? words[1] : null;
		// Cleared so that a callback left over from an earlier command cannot end this command's
		// wait.
		s_LastCallback = null;
		switch (words[0])
		{
		case "start":
			Cloud.Ads.StartSession();
			WaitFor(20000, "onStartSession");
			break;
		case "cache":
			if (argument == null)
			{
				Console.WriteLine("generated id: " + Cloud.Ads.CacheInterstitial());
			}
			else
			{
				Cloud.Ads.CacheInterstitial(argument);
			}
			// Each name is matched as a prefix, so "onCacheInterstitial" ends the wait on both the
			// success and the error callback.
			WaitFor(20000, "onCacheInterstitial", "onStartSessionError");
			break;
		case "show":
			if (argument == null)
			{
				Cloud.Ads.ShowInterstitial();
			}
			else
			{
				Cloud.Ads.ShowInterstitial(argument);
			}
			WaitFor(20000, "onShowInterstitial", "onStartSessionError", "onCacheInterstitialError");
			break;
		case "tap":
			// X and Y count from the top left; the tap takes effect in the next frame's OnGUI.
			Engine.Tap(float.Parse(words[1]), float.Parse(words[2]));
			WaitFor(2000, "onHideInterstitial");
			break;
		case "max":
			if (argument != null)
			{
				Cloud.Ads.maxCachedInterstitials = int.Parse(argument);
			}
			Console.WriteLine("maxCachedInterstitials: " + Cloud.Ads.maxCachedInterstitials);
			break;
		case "version":
			Console.WriteLine("version: {0}, informationalVersion: {1}, supportedUnityVersion: {2}", Cloud.version, Cloud.informationalVersion, Cloud.supportedUnityVersion);
			break;
		case "quit":
			return false;
		default:
			Console.WriteLine("commands: start, cache [id], show [id], tap X Y, max [N], version, quit");
			break;
		}
		return true;
	}

	static void WaitFor(int timeoutMs, params string[] callbackPrefixes)
	{
		var watch = Stopwatch.StartNew();
		// Ends on the first callback whose name starts with one of the prefixes, or when timeoutMs
		// runs out; with no such callback, a 20000 ms wait runs frames for the full 20 seconds.
		while (watch.ElapsedMilliseconds < timeoutMs && Array.Find(callbackPrefixes, prefix => s_LastCallback != null && s_LastCallback.StartsWith(prefix)) == null)
		{
			RunFrames(1);
		}
		// Twenty frames of at least 10 ms each give about 200 ms for callbacks that follow the
		// awaited one.
		RunFrames(20);
	}

	static void RunFrames(int count)
	{
		for (var i = 0; i < count; i++)
		{
			Engine.RunFrame();
			Thread.Sleep(10);
		}
	}

	static void Print(string callback, string text = "")
	{
		// Recorded before printing, so WaitFor sees the name on its next check.
		s_LastCallback = callback;
		Console.WriteLine("{0} {1}", callback, text);
	}
}
