/*
 * Talks to the ad service through an injected HTTP client. A session must be started first: it
 * posts device data and stores the returned source ID, which the interstitial, image and
 * impression calls then use. Every public call reports its outcome through the callback instead of
 * throwing, and exceptions are caught and handed to Util.CompleteRequest. Session fields are read
 * and written both by callers and by response callbacks, so they are guarded by m_SessionLock.
 * Image downloads run on a thread-pool thread that blocks until every image finishes or a combined
 * timeout passes.
 */
using System;
using System.Reflection;
using UnityEngine;
using BrinoRo;
using SimpleJson;

namespace LanveLio
{
	internal class ApiClient : IApiClient
	{
		public const string kCloudApiVersion = "1";
		public const string kCloudApiVersionMimeType = "application/vnd.unity3d-ads.v" + kCloudApiVersion;
		public const string kCloudApiClientUserAgent = "BrinoRo API Client v" + CloudConstants.kAssemblyInformationalVersion;
		/// <summary>
		/// Looked up once, and only on the iPhone player; it stays null on other platforms, so
		/// GetIPhoneProperty may only be called when it isn't null.
		/// </summary>
		private static readonly Type m_IPhoneClass = (Application.platform == RuntimePlatform.IPhonePlayer) ? typeof(Application).Assembly.GetType("UnityEngine.iPhone") : null;

		private object m_SessionLock = new object();

		public bool sessionStarted { get; private set; }
		public string sourceId { get; private set; }

		private IHttpClient m_HttpClient;
		private bool m_StartInProgress;
		/// <summary>
		/// Captured once at construction. Null means the screen may rotate, and then creatives of
		/// any orientation are accepted.
		/// </summary>
		private CreativeOrientation? m_SupportedOrientation;

		public ApiClient(IHttpClient httpClient)
		{
			m_HttpClient = httpClient;
			// Configures the injected client once with the agent and API version values used for
			// all calls through m_HttpClient.
			m_HttpClient.userAgent = kCloudApiClientUserAgent;
			m_HttpClient.apiVersionMimeType = kCloudApiVersionMimeType;
			m_SupportedOrientation = CreativeData.supportedOrientation;
		}

		public void StartSession(ResponseCallback callback)
		{
			try
			{
				// The one-argument overload checks as a start call. It fails while a start is
				// pending or once a session exists, and otherwise marks a start as in progress.
				if (CheckSessionStarted(callback))
				{
					var requestPath = "service/sources";
					var startSessionData = CreateStartSessionData();
					m_HttpClient.Post(requestPath, Serializer.SerializeFromJson(startSessionData), "application/json",
					                  Util.TryCatchResponse((data, error) =>
					                  {
						// Ends the start, failed or not, so that a failed one can be tried again.
						lock (m_SessionLock)
						{
							m_StartInProgress = false;
						}
						if (Util.CheckWebResponse(requestPath, data, error, callback))
						{
							JsonObject jsonResponse;
							if (Serializer.TryDeserializeToJson((byte[])data, out jsonResponse, out error))
							{
								if (jsonResponse.ContainsKey("source_id"))
								{
									// A response without source_id completes with an
									// ArgumentException and the still-unset sourceId. The session
									// stays unstarted, so StartSession can be called again.
									SetSessionStarted((string)jsonResponse["source_id"]);
								}
								else
								{
									error = new ArgumentException("Response missing source ID");
								}
							}
							Util.CompleteRequest(sourceId, error, callback);
						}
					}));
				}
			}
			catch (Exception ex)
			{
				Util.CompleteRequest(null, ex, callback);
			}
		}

		public void GetInterstitial(ResponseCallback callback)
		{
			try
			{
				// Fails through the callback with "Session not started" until StartSession has
				// stored a source ID.
				if (CheckSessionStarted(callback, false))
				{
					var requestPath = string.Format("service/sources/{0}/interstitial", sourceId);
					m_HttpClient.Get(requestPath, Util.TryCatchResponse((data, error) =>
					{
						if (Util.CheckWebResponse(requestPath, data, error, callback))
						{
							InterstitialData interstitial = null;
							JsonObject jsonResponse;
							if (Serializer.TryDeserializeToJson((byte[])data, out jsonResponse, out error))
							{
								interstitial = new InterstitialData(jsonResponse);
							}
							Util.CompleteRequest(interstitial, error, callback);
						}
					}));
				}
			}
			catch (Exception ex)
			{
				Util.CompleteRequest(null, ex, callback);
			}
		}

		public void GetImages(InterstitialData interstitial, ResponseCallback callback)
		{
			try
			{
				if (CheckSessionStarted(callback, false))
				{
					// The download task blocks on wait handles, so it runs on a pool thread
					// instead of blocking the caller.
					System.Threading.ThreadPool.QueueUserWorkItem(state =>
					{
						GetImagesTask(interstitial, callback);
					});
				}
			}
			catch (Exception ex)
			{
				Util.CompleteRequest(null, ex, callback);
			}
		}

		public void PutImpression(string interstitialId, InterstitialEventType eventType, ResponseCallback callback)
		{
			try
			{
				if (CheckSessionStarted(callback, false))
				{
					// Only Clicked goes to the click path. Displayed and Closed both go to the
					// impression path and differ only in the event field of the body.
					var impressionType = eventType == InterstitialEventType.Clicked ? "click" : "impression";
					var requestPath = string.Format("service/interstitials/{0}/{1}", interstitialId, impressionType);
					// An event type other than the three known ones throws here, before any
					// request is sent, and the catch below reports it through the callback.
					var putImpressionData = CreatePutImpressionData(eventType);
					m_HttpClient.Put(requestPath, Serializer.SerializeFromJson(putImpressionData), "application/json",
					                 Util.TryCatchResponse((data, error) => Util.CheckWebResponse(requestPath, data, error, callback, true, true)));
				}
			}
			catch (Exception ex)
			{
				Util.CompleteRequest(null, ex, callback);
			}
		}

		private static object GetIPhoneProperty(string propName)
		{
			// Reads a static property by reflection, so the target passed to GetValue is ignored.
			// A property name the class doesn't have yields null.
			var propInfo = m_IPhoneClass.GetProperty(propName);
			if (propInfo != null)
			{
				return propInfo.GetValue(m_IPhoneClass, null);
			}
			return null;
		}

		private void GetImagesTask(InterstitialData interstitial, ResponseCallback callback)
		{
			try
			{
				// There is one handle per image, but handles are set in completion order, not per
				// image. waitHandleIndex is a shared counter, so WaitAll succeeds once numImages
				// downloads or skips have each set one handle.
				var waitHandles = new System.Threading.ManualResetEvent[interstitial.numImages];
				for (var i = 0; i < waitHandles.Length; i++)
				{
					waitHandles[i] = new System.Threading.ManualResetEvent(false);
				}

				Exception error = null;
				IHttpClient httpClient = new HttpClient();
				var waitHandleIndex = 0;
				var emptyWaitHandles = 0;
				foreach (var creative in interstitial.creatives.Values)
				{
					if (!IsSupportedOrientation(creative.orientation))
					{
						if (Log.debugEnabled)
						{
							Log.Debug("Unsupported creative orientation: {0}, supported orientations: {1}", creative.orientation, GetSupportedOrientationString());
						}
						// Images of a skipped creative still set handles, so the wait doesn't
						// stall on downloads that never start.
						for (var i = 0; i < creative.images.Values.Count; i++)
						{
							lock (waitHandles)
							{
								waitHandles[waitHandleIndex++].Set();
							}
						}
						// Records how many handles were used when this skip happened; the timeout
						// below leaves that many out of its budget.
						emptyWaitHandles = waitHandleIndex;
					}
					else
					{
						if (Log.debugEnabled)
						{
							Log.Debug("Supported creative orientation: {0}, supported orientations: {1}", creative.orientation, GetSupportedOrientationString());
						}
						foreach (var image in creative.images.Values)
						{
							httpClient.Get(image.url, Util.TryCatchResponse((imageData, imageError) =>
							{
								var success = Util.CheckResponse(imageData, imageError, callback, false);
								lock (waitHandles)
								{
									if (success)
									{
										image.data = (byte[])imageData;
									}
									else
									{
										// Only the last failing download's error is kept; images
										// that succeeded still receive their data.
										error = imageError;
									}
									waitHandles[waitHandleIndex++].Set();
								}
							}));
						}
					}
				}
				Log.Debug("Started waiting for image download");
				// Each counted image gets one full request timeout. For example, with 15000 ms, 6
				// images and a first creative of 3 images skipped, the wait is 15000 × 3 = 45000
				// ms.
				var waitTimeout = m_HttpClient.requestTimeoutMs * (interstitial.numImages - emptyWaitHandles);
				Log.Debug("Image download wait timeout: {0}", waitTimeout);
				if (!System.Threading.WaitHandle.WaitAll(waitHandles, waitTimeout))
				{
					// On timeout the handles are left open, because downloads still running may
					// yet set them. The interstitial is still passed on, with the timeout as its
					// error.
					error = new TimeoutException("Image download timed out");
				}
				else
				{
					// Every handle is set, so no late download uses them any more.
					foreach (var waitHandle in waitHandles)
					{
						waitHandle.Close();
					}
				}
				Log.Debug("Finished waiting for image download");
				Util.CompleteRequest(interstitial, error, callback);
			}
			catch (Exception ex)
			{
				Util.CompleteRequest(null, ex, callback);
			}
		}

		private bool IsSupportedOrientation(CreativeOrientation orientation)
		{
			return !m_SupportedOrientation.HasValue || m_SupportedOrientation.Value == orientation;
		}

		private string GetSupportedOrientationString()
		{
			// With no captured orientation it reports both, as "Portrait|Landscape".
			return m_SupportedOrientation.HasValue ? m_SupportedOrientation.Value.ToString() :
				string.Format("{0}|{1}", CreativeOrientation.Portrait, CreativeOrientation.Landscape);
		}

		private void SetSessionStarted(string sourceId)
		{
			lock (m_SessionLock)
			{
				Log.Info("Device source ID: {0}", sourceId);
				this.sourceId = sourceId;
				sessionStarted = true;
				// Clears the pending flag under the same lock that CheckSessionStarted reads. The
				// next call therefore sees a started session and no start in progress.
				m_StartInProgress = false;
			}
		}

		/// <summary>
		/// For start calls, success means no session and no pending start, and the flag is then set
		/// to claim the start. For other calls, success means a started session and no pending
		/// start. Any failure completes the callback with an InvalidOperationException before false
		/// is returned.
		/// </summary>
		private bool CheckSessionStarted(ResponseCallback callback, bool startCall)
		{
			string error = null;
			var success = false;
			lock (m_SessionLock)
			{
				if (m_StartInProgress)
				{
					error = "Session start in progress";
				}
				else if (startCall)
				{
					if (sessionStarted)
					{
						error = "Session already started";
					}
					else
					{
						m_StartInProgress = true;
					}
					success = !sessionStarted;
				}
				else
				{
					if (!sessionStarted)
					{
						error = "Session not started";
					}
					success = sessionStarted;
				}
			}
			if (error != null)
			{
				Util.CompleteRequest(null, new InvalidOperationException(error), callback);
			}
			return success;
		}

		private bool CheckSessionStarted(ResponseCallback callback)
		{
			return CheckSessionStarted(callback, true);
		}

		/// <summary>
		/// Builds {"platform": device fields, "operating_system": {"name": ...}}. The advertising
		/// and vendor fields are added only on the iPhone player.
		/// </summary>
		private JsonObject CreateStartSessionData()
		{
			var deviceData = new JsonObject();
			deviceData["make"] = UnityEngine.Application.platform.ToString();
			deviceData["model"] = SystemInfo.deviceModel;
			deviceData["display_class"] = Util.displayClass;
			deviceData["device_unique_id"] = SystemInfo.deviceUniqueIdentifier;
			if (m_IPhoneClass != null)
			{
				deviceData["as_advertising_id"] = GetIPhoneProperty("advertisingIdentifier");
				deviceData["as_advertising_tracking_enabled"] = GetIPhoneProperty("advertisingTrackingEnabled");
				deviceData["vendor_id"] = GetIPhoneProperty("vendorIdentifier");
			}
			Log.Debug(deviceData.ToString());
			
			var osData = new JsonObject();
			osData["name"] = SystemInfo.operatingSystem;
			
			var sessionData = new JsonObject();
			sessionData["platform"] = deviceData;
			sessionData["operating_system"] = osData;
			return sessionData;
		}

		private JsonObject CreatePutImpressionData(InterstitialEventType eventType)
		{
			var impressionData = new JsonObject();
			impressionData["source_id"] = sourceId;
			switch (eventType)
			{
			case InterstitialEventType.Displayed:
				impressionData["event"] = "displayed";
				break;
			case InterstitialEventType.Clicked:
				impressionData["event"] = "clicked";
				break;
			case InterstitialEventType.Closed:
				impressionData["event"] = "closed";
				break;
			default:
				throw new ArgumentException("Invalid impression event: " + eventType);
			}
			return impressionData;
		}
	}
}
