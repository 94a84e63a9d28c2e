using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using BrinoRo;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// What the engine does for the tests: the ad server stand-in on a free loopback port, a scene
/// with the Cloud.Ads component, and frames run until the callbacks have come.
/// </summary>
static class Scene
{
	public const string kAppId = "test-app";
	public const string kAppSignature = "test-signature";

	public static readonly int port;
	public static readonly List<string> events = new List<string>();

	static readonly StringWriter s_Output = new StringWriter();
	static readonly TextWriter s_Writer = TextWriter.Synchronized(s_Output);
	static GameObject s_Scene;

	static Scene()
	{
		port = FreePort();
		new AdServer(port, kAppId, kAppSignature).Start();
		Console.SetOut(s_Writer);
		Application.temporaryCachePath = Path.Combine(Path.GetTempPath(), "BrinoRo.Tests");
	}

	public static string endPoint
	{
		get { return "http://127.0.0.1:" + port + "/"; }
	}

	public static int FreePort()
	{
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		var free = ((IPEndPoint)probe.LocalEndpoint).Port;
		probe.Stop();
		return free;
	}

	/// <summary>
	/// What the server and Application.OpenURL printed.
	/// </summary>
	public static string output
	{
		get { lock (s_Writer) { return s_Output.ToString(); } }
	}

	/// <summary>
	/// Replaces the scene by one with a new Cloud.Ads component and the config given; with listen,
	/// the first static call initializes it and records every callback.
	/// </summary>
	public static void New(string appId = kAppId, RuntimePlatform platform = RuntimePlatform.WindowsEditor, bool listen = true)
	{
		UnityEngine.Object.DestroyImmediate(s_Scene);
		var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
		Directory.CreateDirectory(resources);
		File.WriteAllText(Path.Combine(resources, "BrinoRo.json"), string.Format(
			"{{\"apiEndPoint\": \"{0}\", \"appId\": \"{1}\", \"appSignature\": \"{2}\"}}", endPoint, appId, kAppSignature));
		Application.platform = platform;
		Application.unityVersion = "4.3.4f1";
		Screen.width = 1024;
		Screen.height = 768;
		Time.timeScale = 1f;
		events.Clear();
		s_Scene = new GameObject();
		s_Scene.AddComponent<Cloud.Ads>();
		if (listen)
		{
			Cloud.Ads.onStartSessionSuccess = () => events.Add("onStartSessionSuccess");
			Cloud.Ads.onCacheInterstitialSuccess = id => events.Add("onCacheInterstitialSuccess " + id);
			Cloud.Ads.onShowInterstitialSuccess = id => events.Add("onShowInterstitialSuccess " + id);
			Cloud.Ads.onHideInterstitialSuccess = id => events.Add("onHideInterstitialSuccess " + id);
			Cloud.Ads.onError = error => Error("onError", error);
			Cloud.Ads.onCacheInterstitialError = error => Error("onCacheInterstitialError", error);
			Cloud.Ads.onShowInterstitialError = error => Error("onShowInterstitialError", error);
		}
	}

	/// <summary>
	/// Runs frames until count callbacks have come, and returns them.
	/// </summary>
	public static List<string> RunUntil(int count)
	{
		RunUntil(() => events.Count >= count);
		return events;
	}

	public static void RunUntil(Func<bool> done)
	{
		var watch = Stopwatch.StartNew();
		while (!done() && watch.ElapsedMilliseconds < 20000)
		{
			Engine.RunFrame();
			System.Threading.Thread.Sleep(5);
		}
	}

	static void Error(string callback, Exception error)
	{
		events.Add(callback + " " + error.Message);
	}
}
