/*
 * Exposes the library's version strings and a check of the running Unity version against a
 * minimum, and holds the shared constants the ad client uses. The nested Ads class is the public
 * component type, with all of its behaviour inherited from AdsComponent.
 */
using System;
using System.Text.RegularExpressions;
using LanveLio;

namespace BrinoRo
{
	[System.Reflection.Obfuscation(Exclude = true)]
	public sealed class Cloud
	{
		public static Version version
		{
			get { return new Version(CloudConstants.kAssemblyVersion); }
		}

		public static string informationalVersion
		{
			get { return CloudConstants.kAssemblyInformationalVersion; }
		}

		public static bool supportedUnityVersion
		{
			get
			{
				var minVer = new Version(CloudConstants.kMinUnityVersion);
				// Everything from the first letter onward is dropped before parsing. So "4.2.1f4"
				// becomes "4.2.1", compares equal to the minimum and passes.
				var unityVer = new Version(RemoveAlphaChars(UnityEngine.Application.unityVersion));
				if (unityVer < minVer)
				{
					Log.Error("Unsupported Unity version: " + UnityEngine.Application.unityVersion + ", minimum supported Unity version: " + CloudConstants.kMinUnityVersion);
					return false;
				}
				return true;
			}
		}

		static string RemoveAlphaChars(string version)
		{
			return Regex.Replace(version, "[a-zA-Z].*", string.Empty);
		}

		public sealed class Ads : AdsComponent {}
	}

	public class CloudConstants
	{
		public const string kAssemblyVersion = "1.0.88.637";
		public const string kAssemblyInformationalVersion = kAssemblyVersion + " (master 02b12fa 20131105002923)";

		public const string kAdsApiEndPoint = "https://adserver.example";
		public const string kAdsCacheDirectoryName = "CachedInterstitials";
		public const int kAdsRequestTimeoutMs = 15000;

		public const string kMinUnityVersion = "4.2.1";
	}
}
