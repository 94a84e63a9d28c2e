using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using BrinoRo;
using LanveLio;
using SimpleJson;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules that the static API rests on.
/// </summary>
public class RuleTests
{
	/// <summary>
	/// The expected message is the JSON "message" when present, otherwise a status text, followed
	/// by "(sources,status): #" and either the joined details or the raw body; for example 404 with
	/// details a and b ends in "#a,b".
	/// </summary>
	[Theory]
	[InlineData(404, "{\"message\": \"Unknown source\", \"details\": [\"a\", \"b\"]}", "Unknown source (sources,404): #a,b")]
	[InlineData(500, "not json", "Internal Server Error (sources,500): #not json")]
	[InlineData(401, "{}", "Unknown \"App Id\" or invalid \"App Signature\" (sources,401): #{}")]
	public void An_error_response_becomes_a_ServiceException(int status, string body, string message)
	{
		// BeginGetContext is called once, so this listener answers a single request.
		var port = Scene.FreePort();
		var listener = new HttpListener();
		listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
		listener.Start();
		listener.BeginGetContext(result =>
		{
			var response = listener.EndGetContext(result).Response;
			response.StatusCode = status;
			response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
			response.Close();
		}, null);

		var client = new ApiClient(new LanveLio.HttpClient("http://127.0.0.1:" + port + "/", "app", "signature"));
		var error = Assert.IsType<ServiceException>(Call(client.StartSession).error);
		Assert.Equal(status, error.statusCode);
		Assert.Equal(message, error.Message);
		listener.Close();
	}

	[Fact]
	public void ApiClient_keeps_one_session_and_a_failed_start_can_be_retried()
	{
		var client = new ApiClient(new LanveLio.HttpClient(Scene.endPoint, Scene.kAppId, Scene.kAppSignature));
		// Any request before StartSession fails.
		Assert.Equal("Session not started", Call(client.GetInterstitial).error.Message);
		var first = new Response();
		// Not waited on, so the next StartSession finds the start still in progress.
		client.StartSession(first.Complete);
		Assert.Equal("Session start in progress", Call(client.StartSession).error.Message);
		Wait(first);
		// The success callback carries the source id that the client also keeps.
		Assert.Equal(client.sourceId, first.data);
		Assert.Equal("Session already started", Call(client.StartSession).error.Message);

		// The second call against a wrong signature gets 401 again rather than an in-progress or
		// already-started error, so a failed start leaves the client able to retry.
		var refused = new ApiClient(new LanveLio.HttpClient(Scene.endPoint, Scene.kAppId, "wrong"));
		Assert.Equal(401, Assert.IsType<ServiceException>(Call(refused.StartSession).error).statusCode);
		Assert.Equal(401, Assert.IsType<ServiceException>(Call(refused.StartSession).error).statusCode);
	}

	[Fact]
	public void The_cache_refuses_when_full_or_when_pending_requests_would_fill_it()
	{
		Scene.New();
		Cloud.Ads.StartSession();
		Scene.RunUntil(1);
		// Set after the session so the start is unaffected; the limit counts pending requests too.
		Cloud.Ads.maxCachedInterstitials = 1;
		Cloud.Ads.CacheInterstitial("a");
		// Refused at once because "a" is still pending and would fill the one slot; this error
		// therefore comes before "a" succeeds, and "c" later finds the cache full.
		Cloud.Ads.CacheInterstitial("b");
		Scene.RunUntil(3);
		Cloud.Ads.CacheInterstitial("c");
		Assert.Equal(new[] { "onStartSessionSuccess", "onCacheInterstitialError Pending cache requests reached maximum number of cached interstitials",
			"onCacheInterstitialSuccess a", "onCacheInterstitialError Reached maximum number of cached interstitials" }, Scene.RunUntil(4));
	}

	[Fact]
	public void Interstitial_json_is_checked_and_the_creative_fits_display_class_and_orientation()
	{
		var interstitial = new InterstitialData(Interstitial(Creative("phone", "portrait"), Creative("tablet", "landscape")));
		// Two creatives with three images each (base, frame, close) give 6.
		Assert.Equal(6, interstitial.numImages);
		Screen.width = 1024;
		Screen.height = 768;
		CreativeData.EmulateOrientation();
		Util.EmulateDisplayClass(EmulatedDisplayClass.Tablet);
		// A portrait request returns the tablet creative whose orientation is landscape.
		var creative = interstitial.GetCreative(ScreenOrientation.Portrait, DeviceOrientation.Portrait);
		Assert.Equal("tablet", creative.displayClass);
		Assert.Equal(CreativeOrientation.Landscape, creative.orientation);
		Assert.Equal("http://i/tablet-landscape-close.png", creative.close.url);
		Util.EmulateDisplayClass(EmulatedDisplayClass.Phone);
		// Under phone class these settings match no creative, so null comes back.
		Assert.Null(interstitial.GetCreative(ScreenOrientation.Portrait, DeviceOrientation.Portrait));

		// A missing creatives key and an unknown orientation both throw ArgumentException.
		var noCreatives = Interstitial();
		noCreatives.Remove("creatives");
		Assert.Throws<ArgumentException>(() => new InterstitialData(noCreatives));
		Assert.Throws<ArgumentException>(() => new InterstitialData(Interstitial(Creative("phone", "sideways"))));
	}

	[Fact]
	public void The_disk_cache_round_trips_an_interstitial_with_its_image_bytes()
	{
		var cache = new DiskCache("RoundTrip", true);
		// With room for one object, a single put makes the cache full.
		cache.capacity = 1;
		var interstitial = new InterstitialData(Interstitial(Creative("phone", "portrait"), Creative("phone", "landscape")));
		foreach (var creative in interstitial.creatives.Values)
		{
			// Each body's bytes are its own URL, so the round trip can be checked against the URL;
			// frame data stays null and must come back null.
			creative.body.data = Encoding.UTF8.GetBytes(creative.body.url);
		}
		cache.PutObject("an id", interstitial);
		Assert.True(cache.full);

		var stored = cache.GetObject<InterstitialData>("an id");
		Assert.Equal("i", stored.interstitialId);
		Assert.Equal("http://target", stored.targetUrl);
		Assert.Equal(interstitial.creatives.Keys, stored.creatives.Keys);
		foreach (var creative in stored.creatives.Values)
		{
			Assert.Equal(creative.body.url, Encoding.UTF8.GetString(creative.body.data));
			Assert.Null(creative.frame.data);
		}
		// Deleting the only object frees the slot, so full turns false.
		cache.DeleteObject("an id");
		Assert.Null(cache.GetObject<InterstitialData>("an id"));
		Assert.False(cache.full);
	}

	[Fact]
	public void An_empty_app_id_in_the_config_is_rejected()
	{
		Scene.New(appId: "", listen: false);
		// listen is false, so the rejection surfaces as an ArgumentException naming appId rather
		// than as a callback.
		Assert.Equal("appId", Assert.Throws<ArgumentException>(() => Cloud.Ads.StartSession()).ParamName);
	}

	[Fact]
	public void The_messenger_delivers_one_message_a_frame()
	{
		var messenger = new GameObject().AddComponent<Messenger>();
		var delivered = new List<string>();
		// A success and an error are queued together; each frame delivers one, in the order they
		// were sent.
		messenger.Send<string>(delivered.Add, "a");
		messenger.SendError(error => delivered.Add(error.Message), new Exception("b"));
		Engine.RunFrame();
		Assert.Equal(new[] { "a" }, delivered);
		Engine.RunFrame();
		Assert.Equal(new[] { "a", "b" }, delivered);
		UnityEngine.Object.DestroyImmediate(messenger.gameObject);
	}

	static JsonObject Interstitial(params string[] creatives)
	{
		// Builds an interstitial with id "i", a target URL and the given creative objects as its
		// array.
		return (JsonObject)SimpleJson.SimpleJson.DeserializeObject(
			"{\"id\": \"i\", \"target_url\": \"http://target\", \"creatives\": [" + string.Join(",", creatives) + "]}");
	}

	static string Creative(string displayClass, string orientation)
	{
		var url = "http://i/" + displayClass + "-" + orientation + "-";
		return string.Format("{{\"display_class\": \"{0}\", \"orientation\": \"{1}\", \"scale\": 2, \"base\": {{\"url\": \"{2}base.png\"}}, " +
			"\"frame\": {{\"url\": \"{2}frame.png\"}}, \"close\": {{\"url\": \"{2}close.png\"}}}}", displayClass, orientation, url);
	}

	static Response Call(Action<ResponseCallback> request)
	{
		var response = new Response();
		// Completion may come on another thread, hence the polling wait.
		request(response.Complete);
		Wait(response);
		return response;
	}

	static void Wait(Response response)
	{
		var watch = Stopwatch.StartNew();
		// Polls every 5 ms for up to 20 s; the assert turns a timeout into a test failure.
		while (!response.completed && watch.ElapsedMilliseconds < 20000)
		{
			System.Threading.Thread.Sleep(5);
		}
		Assert.True(response.completed);
	}
}
