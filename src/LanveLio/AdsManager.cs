/*
 * Runs the ad flows as coroutines on its own GameObject: starting a session, fetching an
 * interstitial and its images into a disk cache, and showing a cached one. Each public call
 * creates a fresh Response and starts a coroutine. Show first runs the cache coroutine, which
 * first runs the session coroutine, and the Api value passed down as entryApi decides whether the
 * already-started and already-cached cases report to callbacks. Results are delivered through
 * Messenger. Coroutines share the reserved-slot counter, the queue of generated ids and the
 * show-in-progress flag. Initialize must run before anything else, since it creates the cache,
 * messenger and controller.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using BrinoRo;

namespace LanveLio
{
    /// <summary>
    /// Manages interactions with Cloud Ads API
    /// </summary>
    [AddComponentMenu("")]
    sealed class AdsManager : MonoBehaviour
    {
        public EventCallback onStartSessionSuccess { get; set; }
        public ErrorCallback onStartSessionError { get; set; }
        public DataCallback<string> onCacheInterstitialSuccess { get; set; }
        public ErrorCallback onCacheInterstitialError { get; set; }
        public DataCallback<string> onShowInterstitialSuccess { get; set; }
        public ErrorCallback onShowInterstitialError { get; set; }
        public DataCallback<string> onHideInterstitialSuccess { get; set; }
        public ErrorCallback onHideInterstitialError { get; set; }

        /// <summary>
        /// Marks which public call began a flow. Send and SendError compare it against the step
        /// being run.
        /// </summary>
        enum Api { Start, Cache, Show }

        private ErrorCallback m_OnError;

        private IApiClientWrapper m_Client;
        private DiskCache m_Cache;
        private InterstitialController m_Controller;
        private Messenger m_Messenger;
        /// <summary>
        /// Ids handed out by the parameterless CacheInterstitial, consumed first-in first-out by
        /// the parameterless ShowInterstitial. Access is locked on the queue itself.
        /// </summary>
        private Queue<string> m_GeneratedIds;
        private bool m_PauseOnShow;
        /// <summary>
        /// True only while a show is waiting for its caching step. It blocks a second show before
        /// the controller reports anything as visible.
        /// </summary>
        private bool m_ShowInProgress;

        /// <summary>
        /// Counts fetches that have passed the capacity checks but are not yet stored. Every exit
        /// from BeginCacheInterstitial after the increment decrements it again.
        /// </summary>
        private int m_ReservedInterstitials = 0; // protect with synchronization; use synchronized property accessors

        private int reservedInterstitials
        {
            // Synchronized makes each accessor lock this instance. A read and the following write
            // in += are two separate locked calls.
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            get
            {
                return m_ReservedInterstitials;
            }
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
            set
            {
                m_ReservedInterstitials = value;
            }
        }

        public ErrorCallback onError
        {
            get
            {
                return m_OnError;
            }
            set
            {
                // Overwrites all four specific error callbacks with the same value. The getter
                // returns only this value, even if a specific callback was changed later.
                m_OnError = value;
                onStartSessionError = m_OnError;
                onCacheInterstitialError = m_OnError;
                onShowInterstitialError = m_OnError;
                onHideInterstitialError = m_OnError;
            }
        }

        public int maxCachedInterstitials {
            get
            {
                // Forwarded to the DiskCache created in Initialize, so this fails if used before
                // Initialize.
                return m_Cache.capacity;
            }
            set
            {
                m_Cache.capacity = value;
            }
        }

        public static bool supportedPlatform
        {
            get
            {
                // Returns true for the macOS and Windows editors, iOS players and Android. Every
                // other platform logs an error and returns false.
                switch (Application.platform)
                {
                    case RuntimePlatform.OSXEditor:
                    case RuntimePlatform.WindowsEditor:
                    case RuntimePlatform.IPhonePlayer:
                    case RuntimePlatform.Android:
                        return true;
                    default:
                        Log.Error("Unsupported platform: {0}", Application.platform);

                        return false;
                }
            }
        }

        /// <summary>
        /// Creates the client and cache.
        /// </summary>
        /// <param name="client">HTTP Client.</param>
        /// <param name="cacheDirectoryName">Cache directory name.</param>
        /// <param name="pauseOnShowInterstitial">Indicates whether the game should be paused when showing an interstitial</param>
        public void Initialize(IApiClientWrapper client, string cacheDirectoryName, bool pauseOnShowInterstitial, bool enableDebugLogs)
        {
            // Sets the level on the shared Log class, which affects all logging, not just this
            // manager.
            Log.level = enableDebugLogs ? Log.Level.All : Log.Level.Error;

            m_Client = client;
            m_Cache = new DiskCache(cacheDirectoryName, true);
            m_Messenger = gameObject.AddComponent<Messenger>();
            m_Controller = gameObject.AddComponent<InterstitialController>();
            m_Controller.Initialize();
            m_GeneratedIds = new Queue<string>();
            m_PauseOnShow = pauseOnShowInterstitial;
            CertificateValidator.Initialize();
        }

        public void StartSession()
        {
            Response response = new Response();
            // The coroutine runs on this MonoBehaviour and returns nothing to the caller. The
            // result goes to the session callbacks.
            StartCoroutine(BeginStartSession(Api.Start, response));
        }

        public void CacheInterstitial(string id)
        {
            Response response = new Response();
            // Passing false for generated means an id that is already cached is rejected.
            StartCoroutine(BeginCacheInterstitial(Api.Cache, id, false, response));
        }

        public string CacheInterstitial()
        {
            // The id is queued and returned before any download starts, so it can be dequeued for
            // showing while its fetch is still running.
            string id = AddInterstitialId();
            Response response = new Response();
            StartCoroutine(BeginCacheInterstitial(Api.Cache, id, true, response));
            return id;
        }

        public void ShowInterstitial(string id)
        {
            Response response = new Response();
            StartCoroutine(BeginShowInterstitial(Api.Show, id, false, response));
        }

        public void ShowInterstitial()
        {
            // Takes the oldest queued id and passes generated as false. If that id is already
            // cached, the cache step skips its download and the stored copy is shown.
            string id = GetInterstitialId();
            bool generated = false;

            if (id == null)
            {
                id = AddInterstitialId();
                generated = true;
            }

            Response response = new Response();
            StartCoroutine(BeginShowInterstitial(Api.Show, id, generated, response));
        }

        private void OnApplicationPause(bool paused)
        {
        }

        private IEnumerator BeginStartSession(Api entryApi, Response response)
        {
            // An already-started session is reported only when StartSession began the flow. For
            // cache and show flows, this step passes silently.
            if (m_Client.sessionStarted)
            {
                Send(entryApi, Api.Start, onStartSessionSuccess);
            }
            else
            {
                // Waits for the client to fill response. The shared Response object then carries
                // any session error back to the calling coroutine.
                yield return StartCoroutine(m_Client.StartSession(response));
                // Unlike the branch above, this reports to the session callbacks even when a cache
                // or show flow began the request.
                m_Messenger.Send(onStartSessionSuccess, onStartSessionError, response.error);
            }
        }

        private IEnumerator BeginCacheInterstitial(Api entryApi, string id, bool generated, Response response)
        {
            yield return StartCoroutine(BeginStartSession(entryApi, response));
            // A session failure has already been reported above, so the cache flow just stops.
            if (response.errorOccurred)
            {
                yield break;
            }
            
            // A generated id is always fresh, so the check is skipped. For a show flow, SendError
            // stays silent because entryApi is Show, and response.error is not set, so
            // BeginShowInterstitial goes on to read the existing cached copy.
            if (!generated && m_Cache.KeyExists(GetCacheKey(id)))
            {
                SendError(entryApi, Api.Cache, onCacheInterstitialError, new InvalidOperationException("Interstitial already cached"));
                yield break;
            }

            // Check if cache is full or will be full
            if (m_Cache.full)
            {
                m_Messenger.SendError(onCacheInterstitialError, new InvalidOperationException("Reached maximum number of cached interstitials"));
                yield break;
            }
            // Adds in-flight fetches plus this one to the stored count, so several concurrent
            // cache calls cannot together overfill the cache.
            if (m_Cache.WillExceedCapacity(reservedInterstitials + 1))
            {
                m_Messenger.SendError(onCacheInterstitialError, new InvalidOperationException(
                            "Pending cache requests reached maximum number of cached interstitials"));
                yield break;
            }

            // Holds a slot until the interstitial is stored or a fetch step fails.
            reservedInterstitials += 1;

            // Fetch interstitial
            yield return StartCoroutine(m_Client.GetInterstitial(response));
            // Failures from here on go to onCacheInterstitialError whatever entryApi is, so a
            // failing show flow reports through the cache error callback.
            Exception error = Util.CheckResponse(response.data, response.error);
            if (error != null)
            {
                m_Messenger.SendError(onCacheInterstitialError, error);
                reservedInterstitials -= 1;
                yield break;
            }

            InterstitialData interstitial = (InterstitialData) response.data;

            // Download images
            yield return StartCoroutine(m_Client.GetImages(interstitial, response));
            error = Util.CheckResponse(response.data, response.error);
            if (error != null)
            {
                m_Messenger.SendError(onCacheInterstitialError, error);
                // Images failed, so the fetched interstitial is released without being stored.
                interstitial.Dispose();
                reservedInterstitials -= 1;
                yield break;
            }

            // Save interstitial to cache
            m_Cache.PutObject(GetCacheKey(id), interstitial);
            m_Messenger.Send(onCacheInterstitialSuccess, id);

            // The in-memory copy is released after storing. The show flow reads the interstitial
            // back from the cache by key.
            interstitial.Dispose();
            reservedInterstitials -= 1;
        }

        private IEnumerator BeginShowInterstitial(Api entryApi, string id, bool generated, Response response)
        {
            // Only one interstitial may be visible or on its way; checked before any session or
            // download work, and held until this show has its interstitial.
            if (m_Controller.interstitialVisible || m_ShowInProgress)
            {
                m_Messenger.SendError(onShowInterstitialError, new InvalidOperationException("Interstitial already shown"));
                yield break;
            }

            // Set before yielding, so a second show that starts during the download fails the
            // check above.
            m_ShowInProgress = true;
            yield return StartCoroutine(BeginCacheInterstitial(entryApi, id, generated, response));
            // Cleared as soon as caching ends. From display onward, the controller's
            // interstitialVisible blocks further shows.
            m_ShowInProgress = false;
            if (response.errorOccurred)
            {
                yield break;
            }

            // Get cached interstitial
            InterstitialData interstitial = m_Cache.GetObject<InterstitialData>(GetCacheKey(id));
            // Reached if the cached entry is absent even though the cache step reported no
            // response error.
            if (interstitial == null)
            {
                m_Messenger.SendError(onShowInterstitialError, new InvalidOperationException("Unable to find cached interstitial: " + id));
                yield break;
            }

            // Copied into locals because the hide and impression closures run after the
            // interstitial is disposed below.
            string interstitialId = interstitial.interstitialId;
            string targetUrl = interstitial.targetUrl;

            // Replaced on every show. The closure keeps this show's id, impression id and target
            // URL.
            m_Controller.onHideInterstitial = delegate (InterstitialEventType eventType) {
                if (m_PauseOnShow)
                {
                    m_Messenger.Send(ResumeGame);
                }

                if (eventType == InterstitialEventType.Clicked)
                {
                    // On a click, the hide callbacks run only after the impression request
                    // returns, and then the target URL is opened.
                    m_Client.PutImpression(interstitialId, eventType, Util.TryCatchResponse(delegate (object data, Exception error) {
                        m_Messenger.Send(onHideInterstitialSuccess, onHideInterstitialError, id, error);
                        m_Messenger.Send(OpenUrl, targetUrl);
                    }));
                }
                else
                {
                    m_Messenger.Send(onHideInterstitialSuccess, id);
                }
            };

            // Chooses a creative for the current screen and device orientation. It returns null
            // when none fits the display.
            CreativeData creative = interstitial.GetCreative(Screen.orientation, Input.deviceOrientation);
            if (creative == null)
            {
                string message = string.Format("No creative for display class: {0}, display orientation: {1}", 
                        Util.displayClass, Screen.orientation);
                m_Messenger.SendError(onShowInterstitialError, new InvalidOperationException(message));
                interstitial.Dispose();
                yield break;
            }

            m_Controller.ShowInterstitial(creative);

            // Removed only after display has begun, so the id can be cached again. On the
            // no-creative path above, the entry stays in the cache.
            m_Cache.DeleteObject(GetCacheKey(id));

            if (m_PauseOnShow)
            {
                PauseGame();
            }

            // The show success or error callback fires only after the displayed-impression request
            // returns, not when the interstitial appears.
            m_Client.PutImpression(interstitialId, InterstitialEventType.Displayed, Util.TryCatchResponse(delegate (object data, Exception error) {
                        m_Messenger.Send(onShowInterstitialSuccess, onShowInterstitialError, id, error);
                        }));

            // Close our shared resources, since the interstitial has been displayed
            interstitial.Dispose();
        }

        private void PauseGame()
        {
            // Freezes scaled time. ResumeGame sets the scale to 1, whatever value it had before
            // the pause.
            Time.timeScale = 0.0f;
        }

        private void ResumeGame()
        {
            Time.timeScale = 1.0f;
        }

        private void OpenUrl(string url)
        {
            Application.OpenURL(url);
        }

        /// <summary>
        /// Reports only when the flow's entry call matches this step. For example, a Cache flow
        /// passing Api.Start sends nothing.
        /// </summary>
        private void Send(Api entryApi, Api currentApi, EventCallback method)
        {
            if (entryApi == currentApi)
            {
                m_Messenger.Send(method);
            }
        }

        private void SendError(Api entryApi, Api currentApi, ErrorCallback method, Exception error)
        {
            if (entryApi == currentApi)
            {
                m_Messenger.SendError(method, error);
            }
        }

        private string GetCacheKey(string id)
        {
            // Cache keys are the trimmed id, so " a " and "a" share an entry, while callbacks
            // receive the id as it was given.
            return Util.TrimWhitespace(id);
        }

        private string AddInterstitialId()
        {
            // A new GUID string, so generated ids do not collide with each other.
            string id = Guid.NewGuid().ToString();

            lock (m_GeneratedIds)
            {
                m_GeneratedIds.Enqueue(id);
            }

            return id;
        }

        private string GetInterstitialId()
        {
            string id = null;

            lock (m_GeneratedIds)
            {
                // An empty queue yields null, which makes ShowInterstitial generate and fetch a
                // new id.
                if (m_GeneratedIds.Count > 0)
                {
                    id = m_GeneratedIds.Dequeue();
                }
            }

            return id;
        }
    }
}
