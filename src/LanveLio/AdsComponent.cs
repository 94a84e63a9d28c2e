/*
 * Exposes static entry points for an interstitial ad service and forwards every call and callback
 * property to one shared AdsManager that lives on this component's GameObject. The first static
 * access runs InitializeInstance, which finds the component in the scene and calls Initialize.
 * Initialize checks the platform and engine version, overlays an optional JSON resource on the
 * built-in defaults, validates the result, builds the HTTP client and its wrapper, and attaches
 * the manager. The instance and manager are static and guarded by one lock, and Awake removes any
 * second copy of the component.
 */
using System;
using UnityEngine;
using BrinoRo;
using SimpleJson;

namespace LanveLio
{
    /// <summary>
    /// Cloud Ads component that handles listening for responses from the API
    /// </summary>
    public class AdsComponent : MonoBehaviour
    {
        /// <summary>
        /// Defaults from CloudConstants. ReadConfig may overwrite these before CheckConfig
        /// validates them, so the effective values are the file's where present.
        /// </summary>
        private string apiEndPoint = CloudConstants.kAdsApiEndPoint;
        private string cacheDirectoryName = CloudConstants.kAdsCacheDirectoryName;
        /// <summary>
        /// Must end up above zero or CheckConfig throws. It is copied to the HTTP client in
        /// Initialize.
        /// </summary>
        private int requestTimeoutMs = CloudConstants.kAdsRequestTimeoutMs;
        #pragma warning disable 0414 // assigned but its value is never used
        /// <summary>
        /// Inspector values that ReadConfig can override. Both must be non-empty after reading, and
        /// both are handed to HttpClient as credentials.
        /// </summary>
        public string appId;
        public string appSignature;
        /// <summary>
        /// Passed to the manager, which sets Time.timeScale to 0 when an interstitial is shown and
        /// back to 1 when it is hidden.
        /// </summary>
        public bool pauseOnShowInterstitial = true;
        public bool enableDebugLogs;
        /// <summary>
        /// Read only when running in the editor, where Initialize feeds these two values to the
        /// display emulation helpers.
        /// </summary>
        public EmulatedDisplayClass editorDisplayClass;
        public bool editorRetinaDisplay;
        #pragma warning restore 0414

        /// <summary>
        /// Held by Awake and InitializeInstance so that finding, assigning and initializing the
        /// instance happen as one step.
        /// </summary>
        private static readonly object m_InstanceLock = new object();
        /// <summary>
        /// Assigned only in Initialize. Every static member below reaches it through the manager
        /// property.
        /// </summary>
        private static AdsManager m_Manager;
        private static AdsComponent m_Instance;

        /// <summary>
        /// Each callback property, getter as well as setter, goes through manager. Even reading one
        /// therefore triggers initialization and throws if the scene has no AdsComponent.
        /// </summary>
        public static EventCallback onStartSessionSuccess
        {
            get
            {
                return manager.onStartSessionSuccess;
            }
            set
            {
                manager.onStartSessionSuccess = value;
            }
        }

        public static ErrorCallback onStartSessionError
        {
            get
            {
                return manager.onStartSessionError;
            }
            set
            {
                manager.onStartSessionError = value;
            }
        }

        public static DataCallback<string> onCacheInterstitialSuccess
        {
            get
            {
                return manager.onCacheInterstitialSuccess;
            }
            set
            {
                manager.onCacheInterstitialSuccess = value;
            }
        }

        public static ErrorCallback onCacheInterstitialError
        {
            get
            {
                return manager.onCacheInterstitialError;
            }
            set
            {
                manager.onCacheInterstitialError = value;
            }
        }

        public static DataCallback<string> onShowInterstitialSuccess
        {
            get
            {
                return manager.onShowInterstitialSuccess;
            }
            set
            {
                manager.onShowInterstitialSuccess = value;
            }
        }

        public static ErrorCallback onShowInterstitialError
        {
            get
            {
                return manager.onShowInterstitialError;
            }
            set
            {
                manager.onShowInterstitialError = value;
            }
        }

        public static DataCallback<string> onHideInterstitialSuccess
        {
            get
            {
                return manager.onHideInterstitialSuccess;
            }
            set
            {
                manager.onHideInterstitialSuccess = value;
            }
        }

        public static ErrorCallback onHideInterstitialError
        {
            get
            {
                return manager.onHideInterstitialError;
            }
            set
            {
                manager.onHideInterstitialError = value;
            }
        }

        /// <summary>
        /// The manager's setter copies this value into all four specific error callbacks. Setting
        /// onError after a specific one replaces it, while setting a specific one afterwards
        /// overrides only that one.
        /// </summary>
        public static ErrorCallback onError
        {
            get
            {
                return manager.onError;
            }
            set
            {
                manager.onError = value;
            }
        }

        /// <summary>
        /// Maps to the disk cache capacity. Cache requests fail with an error once stored plus
        /// in-flight interstitials would exceed it.
        /// </summary>
        public static int maxCachedInterstitials
        {
            get
            {
                return manager.maxCachedInterstitials;
            }
            set
            {
                manager.maxCachedInterstitials = value;
            }
        }

        /// <summary>
        /// Starts a new ads session.
        /// </summary>
        public static void StartSession()
        {
            // Returns at once. The outcome arrives later through onStartSessionSuccess or
            // onStartSessionError.
            manager.StartSession();
        }

        /// <summary>
        /// Caches an interstitial ad given an ID.
        /// </summary>
        /// <param name="id">The ID of the interstitial to cache.</param>
        public static void CacheInterstitial(string id)
        {
            // Fails through onCacheInterstitialError if the trimmed id is already cached.
            manager.CacheInterstitial(id);
        }

        /// <summary>
        /// Caches an interstitial ad with a generated ID.
        /// </summary>
        /// <returns>Generated ID of interstitial. Use showInterstitialById or onCacheInterstitialSuccess with this ID to show it.</returns>
        public static string CacheInterstitial()
        {
            // The generated id is queued. A later parameterless ShowInterstitial takes queued ids
            // oldest first, so two calls returning A then B are shown A, then B.
            return manager.CacheInterstitial();
        }
            
        /// <summary>
        /// Shows a cached interstitial ad given an ID.
        /// </summary>
        /// <param name="id">The ID of the cached interstitial to show.</param>
        public static void ShowInterstitial(string id)
        {
            // If the id is not cached yet, the show flow fetches it first. If it is already
            // cached, the stored copy is shown.
            manager.ShowInterstitial(id);
        }
       
        /// <summary>
        /// Shows a cached interstitial ad with a generated ID. It will fetch one if there is not one cached.
        /// </summary>
        public static void ShowInterstitial()
        {
            // Uses the oldest id from the parameterless CacheInterstitial. When none is queued, it
            // generates one and downloads an interstitial for it.
            manager.ShowInterstitial();
        }

        private static AdsManager manager
        {
            get
            {
                // Takes the lock on every access. After the first successful call, m_Instance is
                // set and this only returns the stored manager.
                InitializeInstance();

                return m_Manager;
            }
        }

        // Ensure only one instance is active
        void Awake()
        {
            // m_Instance is assigned only by InitializeInstance, so this removes a copy only after
            // another component has already become the instance.
            lock (m_InstanceLock)
            {
                if (m_Instance != null && m_Instance != this)
                {
                    DestroyImmediate(gameObject);
                }
            }
        }

        private static void InitializeInstance()
        {
            lock (m_InstanceLock)
            {
                if (m_Instance == null)
                {
                    // Takes whichever loaded AdsComponent Unity returns. That object, not
                    // necessarily the one whose member was used, is initialized.
                    m_Instance = (AdsComponent) FindObjectOfType(typeof(AdsComponent));

                    if (m_Instance == null)
                    {
                        // Propagates to the caller of whichever static member was used.
                        throw new UnityException("Scene does not contain AdsComponent");
                    }

                    m_Instance.Initialize();
                }
            }
        }

        private void Initialize()
        {
            // On an unsupported platform or engine version, the GameObject is destroyed and no
            // manager is created.
            if (!AdsManager.supportedPlatform || !Cloud.supportedUnityVersion)
            {
                DestroyImmediate(gameObject);

                return;
            }
            
            Log.Info("Cloud v{0}", Cloud.informationalVersion);
            // Must run before the HTTP client is built, since the client takes apiEndPoint, appId,
            // appSignature and the timeout from the fields this may overwrite.
            ReadAndCheckConfig();

            if (Application.isEditor)
            {
                Util.EmulateDisplayClass(editorDisplayClass);
                Util.EmulateRetinaDisplay(editorRetinaDisplay);
                CreativeData.EmulateOrientation();
            }

            // Create component for handling network connection
            IHttpClient httpClient = new HttpClient(
                apiEndPoint,
                appId,
                appSignature
                );
            // Set after construction, using the value that ReadAndCheckConfig has already
            // validated as positive.
            httpClient.requestTimeoutMs = requestTimeoutMs;

            IApiClientWrapper client = new ApiClientWrapper(
                httpClient
                );

            // Create manager
            m_Manager = gameObject.AddComponent<AdsManager>();
            // The manager is added to this same GameObject, so the DontDestroyOnLoad below keeps
            // both alive together.
            m_Manager.Initialize(
                client,
                cacheDirectoryName,
                pauseOnShowInterstitial,
                enableDebugLogs
                );

            // Keeps the GameObject across scene loads, so the static instance and manager keep
            // pointing at live components.
            DontDestroyOnLoad(gameObject);
        }

        private void ReadAndCheckConfig()
        {
            // Settings are logged before they are checked, so invalid values appear in the log
            // ahead of the exception. appSignature is never logged.
            ReadConfig();
            OutputConfig();
            CheckConfig();
        }

        private void OutputConfig()
        {
            Log.Info(
                @"apiEndPoint: {0}, cacheDirectoryName: {1}, requestTimeoutMs: {2}, appId: {3}, enableDebugLogs: {4}",
                apiEndPoint,
                cacheDirectoryName,
                requestTimeoutMs,
                appId,
                enableDebugLogs
                );
        }

        private void CheckConfig()
        {
            // Checks run in this order and the first failure throws, with the field name as the
            // parameter name. The exception leaves Initialize before the client and manager are
            // created.
            if (String.IsNullOrEmpty(apiEndPoint))
            {
                throw new ArgumentException("Invalid configuration", "apiEndPoint");
            }

            if (String.IsNullOrEmpty(cacheDirectoryName))
            {
                throw new ArgumentException("Invalid configuration", "cacheDirectoryName");
            }

            if (requestTimeoutMs <= 0)
            {
                throw new ArgumentException("Invalid configuration", "requestTimeoutMs");
            }

            // If ads are not enabled for the project, the appId could be empty in release distributions
            if (String.IsNullOrEmpty(appId))
            {
                throw new ArgumentException("Invalid configuration", "appId");
            }

            if (String.IsNullOrEmpty(appSignature))
            {
                throw new ArgumentException("Invalid configuration", "appSignature");
            }
        }

        private void ReadConfig()
        {
            JsonObject json;
            try
            {
                // Read configuration file, if any
                json = ReadConfigFile();
                // Null when the resource is missing, the text does not parse, or the JSON root is
                // not an object. In that case the field defaults stay.
                if (json != null)
                {
                    if (json.ContainsKey("apiEndPoint"))
                    {
                        apiEndPoint = (string) json["apiEndPoint"];
                    }

                    if (json.ContainsKey("cacheDirectoryName"))
                    {
                        cacheDirectoryName = (string) json["cacheDirectoryName"];
                    }

                    if (json.ContainsKey("requestTimeoutMs"))
                    {
                        // SimpleJson yields whole numbers as long. 5000 becomes 5000, while a
                        // value beyond int range makes Convert throw OverflowException, which is
                        // caught below.
                        requestTimeoutMs = Convert.ToInt32((long)json["requestTimeoutMs"]);
                    }

                    if(json.ContainsKey("appId"))
                    {
                        appId = (string) json["appId"];
                    }

                    if(json.ContainsKey("appSignature"))
                    {
                        appSignature = (string) json["appSignature"];
                    }
                    
                    if(json.ContainsKey("enableDebugLogs"))
                    {
                        // Needs a JSON boolean. A string such as "true" fails the cast and throws.
                        enableDebugLogs = (bool) json["enableDebugLogs"];
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure is only logged. Keys applied before the failing one keep their new
                // values, later keys are skipped, and CheckConfig still runs on the result.
                Log.Warning("Error reading config file: {0}", ex.Message);
            }
        }

        private JsonObject ReadConfigFile()
        {
            object json = null;

            // The file is loaded as a TextAsset named BrinoRo from a Resources folder.
            TextAsset configFile = (TextAsset) Resources.Load("BrinoRo", typeof(TextAsset));

            // A failed parse or a non-object root, such as a JSON array, gives null through the
            // "as" cast.
            if (configFile != null && SimpleJson.SimpleJson.TryDeserializeObject(configFile.text, out json))
            {
                return json as JsonObject;   
            }
            else
            {
                return null;
            }
        }
    }
}
