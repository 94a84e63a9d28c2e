/*
 * Each test calls the static Cloud.Ads API on a fresh scene from Scene.New and then runs frames
 * with Scene.RunUntil until enough callbacks are recorded in Scene.events, then checks their text
 * and order. The returned list is the whole shared events list, so indexes count from the session
 * start. What the ad server and Application.OpenURL print is checked by slicing Scene.output from
 * a mark taken just before the action, so earlier output cannot match.
 */
using System;
using System.Text.RegularExpressions;
using BrinoRo;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each call a game makes through the static API of the Cloud.Ads component.
/// </summary>
public class ApiTests
{
	/// <summary>
	/// Screen points for taps on the 1024x768 screen that Scene.New sets; the test named for them
	/// expects the first to fall on the close image and the second on the ad body.
	/// </summary>
	const float kCloseX = 737, kCloseY = 239, kBodyX = 512, kBodyY = 384;

	[Fact]
	public void StartSession_reports_success()
	{
		Scene.New();
		Cloud.Ads.StartSession();
		// The whole list must equal one entry, so no error callback may follow the session start.
		Assert.Equal(new[] { "onStartSessionSuccess" }, Scene.RunUntil(1));
		// The plug-in checks certificates on its own requests alone.
		Assert.Null(System.Net.ServicePointManager.ServerCertificateValidationCallback);
	}

	[Fact]
	public void CacheInterstitial_starts_the_session_and_caches_by_name_and_by_generated_id()
	{
		Scene.New();
		// Caching before any session starts one first, so callbacks go: session start, first
		// cached, duplicate refused, then the generated id returned by the parameterless overload.
		Cloud.Ads.CacheInterstitial("first");
		Scene.RunUntil(2);
		Cloud.Ads.CacheInterstitial("first");
		Scene.RunUntil(3);
		var id = Cloud.Ads.CacheInterstitial();
		Assert.Equal(new[] { "onStartSessionSuccess", "onCacheInterstitialSuccess first", "onCacheInterstitialError Interstitial already cached",
			"onCacheInterstitialSuccess " + id }, Scene.RunUntil(4));
	}

	[Fact]
	public void ShowInterstitial_shows_the_cached_one_pauses_the_game_and_reports_the_impression()
	{
		Scene.New();
		Cloud.Ads.CacheInterstitial("first");
		Scene.RunUntil(2);
		// Output printed before this point is excluded, so the impression match below can only
		// come from this show.
		var mark = Scene.output.Length;
		Cloud.Ads.ShowInterstitial("first");
		// Index 2 follows session start (0) and cache (1).
		Assert.Equal("onShowInterstitialSuccess first", Scene.RunUntil(3)[2]);
		Assert.Equal(0f, Time.timeScale);
		Assert.Matches("Event displayed of interstitial [0-9a-f]+ from source", Scene.output.Substring(mark));

		// While "first" is on screen, any other show is refused.
		Cloud.Ads.ShowInterstitial("second");
		Assert.Equal("onShowInterstitialError Interstitial already shown", Scene.RunUntil(4)[3]);
	}

	[Fact]
	public void A_tap_on_the_close_image_hides_and_a_tap_on_the_body_clicks_through()
	{
		Scene.New();
		// Showing a name that was never cached yields three callbacks: session start, cache
		// success and show success.
		Cloud.Ads.ShowInterstitial("first");
		Scene.RunUntil(3);
		var mark = Scene.output.Length;
		Engine.Tap(kCloseX, kCloseY);
		Assert.Equal("onHideInterstitialSuccess first", Scene.RunUntil(4)[3]);
		Assert.Equal(1f, Time.timeScale);
		Assert.DoesNotContain("Event clicked", Scene.output.Substring(mark));

		Cloud.Ads.ShowInterstitial();
		Scene.RunUntil(6);
		// Events 4 and 5 are the cache and show callbacks of the generated id; the show callback's
		// second word is that id.
		var id = Scene.events[5].Split(' ')[1];
		mark = Scene.output.Length;
		Engine.Tap(kBodyX, kBodyY);
		Assert.Equal("onHideInterstitialSuccess " + id, Scene.RunUntil(7)[6]);
		// The landing page opens after the hide callback, so this waits on the printed output
		// rather than on a count of events.
		Scene.RunUntil(() => Scene.output.Substring(mark).Contains("Application.OpenURL"));
		var clicked = Scene.output.Substring(mark);
		var interstitialId = Regex.Match(clicked, "Event clicked of interstitial ([0-9a-f]+) from source").Groups[1].Value;
		Assert.NotEmpty(interstitialId);
		Assert.Contains("Application.OpenURL: " + Scene.endPoint + "landing/" + interstitialId, clicked);
		Assert.Equal(1f, Time.timeScale);

		// Once hidden, two shows in a row: the second is refused while the first still loads.
		Cloud.Ads.ShowInterstitial("second");
		Cloud.Ads.ShowInterstitial("third");
		Assert.Equal(new[] { "onShowInterstitialError Interstitial already shown", "onCacheInterstitialSuccess second", "onShowInterstitialSuccess second" },
			Scene.RunUntil(10).GetRange(7, 3));
	}

	[Fact]
	public void Versions_are_told_and_an_unsupported_platform_destroys_the_component()
	{
		// Versions below 4.2.1f1 are unsupported; 4.2.0f4 and 4.2.1f1 sit on either side of that
		// line.
		Assert.Equal(new Version(1, 0, 88, 637), Cloud.version);
		Assert.StartsWith("1.0.88.637 (", Cloud.informationalVersion);
		Application.unityVersion = "4.2.0f4";
		Assert.False(Cloud.supportedUnityVersion);
		Application.unityVersion = "4.2.1f1";
		Assert.True(Cloud.supportedUnityVersion);

		// No callbacks are set, so the first call's outcome is swallowed by Record.Exception; the
		// check that follows is that the component is gone and later calls throw.
		Scene.New(platform: RuntimePlatform.LinuxPlayer, listen: false);
		Record.Exception(() => Cloud.Ads.StartSession());
		Assert.Null(UnityEngine.Object.FindObjectOfType(typeof(Cloud.Ads)));
		Assert.Equal("Scene does not contain AdsComponent", Assert.Throws<UnityException>(() => Cloud.Ads.StartSession()).Message);
	}
}
