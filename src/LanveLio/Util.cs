/*
 * Classifies the device's display as desktop, phone or tablet and detects high-DPI screens,
 * caching each answer in static fields that the Emulate methods can overwrite. It also validates
 * request results and delivers them to ResponseCallback delegates, along with small string,
 * Base64, timestamp, stack trace and temp-path helpers. On the web path, CompleteWebResponse turns
 * a non-OK HTTP status into a WebException. CheckWebResponse then converts such exceptions into
 * service exceptions and hands off to CheckResponse, which invokes the callback according to its
 * completeOnError and completeOnSuccess flags.
 */
using BrinoRo;
using System;
using UnityEngine;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace LanveLio
{
    class Util
    {
        //
        // Constants
        //

        public const String kDisplayClassDesktop = "desktop";
        public const String kDisplayClassPhone = "phone";
        public const String kDisplayClassTablet = "tablet";

        /// <summary>
        /// Minimum screen diagonal, in inches, at which a handheld counts as a tablet.
        /// </summary>
        private const int kMinTabletScreenInches = 6;
        private const int kMinRetinaDisplayDpi = 200;

        /// <summary>
        /// Null means not yet computed; once set, it is never recomputed, so an emulated value
        /// persists.
        /// </summary>
        private static String m_DisplayClass = null;
        private static String m_HandheldType = null;

        public static bool? m_RetinaDisplay = null;

        //
        // DPI Class
        //

        public static void EmulateDisplayClass(EmulatedDisplayClass displayClass)
        {
            // Stores the lowercased enum member name and bypasses device detection, because the
            // getter only detects while the cache is null.
            m_DisplayClass = Enum.GetName(typeof(EmulatedDisplayClass), displayClass).ToLower();
        }

        public static String displayClass
        {
            get
            {
                if (m_DisplayClass == null)
                {
                    switch (SystemInfo.deviceType)
                    {
                        case DeviceType.Console:
                        case DeviceType.Desktop:
                            m_DisplayClass = kDisplayClassDesktop;
                            break;

                        case DeviceType.Handheld:
                            m_DisplayClass = handheldType;
                            break;

                        default:
                            // Other device types keep their enum name as is, without lowercasing,
                            // e.g. "Unknown".
                            m_DisplayClass = SystemInfo.deviceType.ToString();
                            break;
                    }
                }
                return m_DisplayClass;
            }
        }

        private static String handheldType
        {
            get
            {
                if (m_HandheldType == null)
                {
                    // A dpi of 0 means Unity could not report it, and dividing by it would produce
                    // meaningless sizes.
                    if (SystemInfo.deviceType == DeviceType.Handheld && Screen.dpi > 0)
                    {
                        // Pixels divided by dpi gives inches. For example, 1080x2400 at 400 dpi
                        // gives 2.7 by 6.0 inches, a diagonal of about 6.58, which is at least 6
                        // and so counts as a tablet.
                        var height = Screen.height / Screen.dpi;
                        var width = Screen.width / Screen.dpi;
                        var diagonal = Mathf.Sqrt(Mathf.Pow(width, 2) + Mathf.Pow(height, 2));
                        m_HandheldType = diagonal >= kMinTabletScreenInches ? kDisplayClassTablet : kDisplayClassPhone;
                    }
                    else
                    {
                        // Default to phone if not a handheld device, or if dpi is unknown
                        m_HandheldType = kDisplayClassPhone;
                    }
                }
                return m_HandheldType;
            }
        }

        //
        // Retina Display
        //

        public static void EmulateRetinaDisplay(bool retinaDisplay)
        {
            m_RetinaDisplay = retinaDisplay;
        }

        public static bool retinaDisplay
        {
            get
            {
                if (!m_RetinaDisplay.HasValue)
                {
                    // The comparison is strict, so exactly 200 dpi, or an unknown dpi of 0, gives
                    // false.
                    m_RetinaDisplay = Screen.dpi > kMinRetinaDisplayDpi;
                }
                return m_RetinaDisplay.Value;
            }
        }

        //
        // Response Callback Helpers
        //

        public static void CompleteRequest(System.Object data, Exception error, ResponseCallback callback)
        {
            // With a null callback, the result is dropped silently.
            if (callback != null)
            {
                callback(data, error);
            }
        }

        public static Exception CheckResponse(System.Object data, Exception error)
        {
            // A call that reports no error but also returns no data is still treated as a failure.
            if (error == null && data == null)
            {
                error = new InvalidOperationException("No response data");
            }
            return error;
        }

        /// <summary>
        /// Returns whether the response is usable, so a caller that passes completeOnSuccess false
        /// can keep processing the data itself before completing.
        /// </summary>
        public static bool CheckResponse(System.Object data, Exception error, ResponseCallback callback, bool completeOnError, bool completeOnSuccess)
        {
            error = CheckResponse(data, error);

            // Complete the request if an error occurred
            if (error != null)
            {
                if (completeOnError)
                {
                    CompleteRequest(data, error, callback);
                }
                // Returns false even when completeOnError is false and the callback was never
                // invoked, leaving completion to the caller.
                return false;
            }

            // Complete the request if it was valid
            if (completeOnSuccess)
            {
                CompleteRequest(data, null, callback);
            }
            return true;
        }

        public static bool CheckResponse(System.Object data, Exception error, ResponseCallback callback, bool completeOnError)
        {
            return CheckResponse(data, error, callback, completeOnError, false);
        }

        public static bool CheckWebResponse(String serviceName, System.Object data, Exception error, ResponseCallback callback, bool completeOnError, bool completeOnSuccess)
        {
            if (error == null)
            {
                if (data == null)
                {
                    error = new InvalidOperationException("No response data");
                }
            }
            else
            {
                // Deserialize data from a web exception response body
                var webException = error as WebException;
                // Only exceptions carrying an HTTP response are converted; other web failures,
                // such as timeouts, pass through unchanged.
                if (webException != null && webException.Response is HttpWebResponse)
                {
                    // Removes every occurrence of "service/", e.g. "service/users" becomes
                    // "users".
                    serviceName = serviceName.Replace("service/", String.Empty);
                    // The body is passed as null when data is not a byte array.
                    error = BrinoRo.ServiceException.FromWebException(serviceName, data as byte[], webException);
                }
            }
            return CheckResponse(data, error, callback, completeOnError, completeOnSuccess);
        }

        public static bool CheckWebResponse(String serviceName, System.Object data, Exception error, ResponseCallback callback)
        {
            // Completes the callback on error but leaves success handling to the caller.
            return CheckWebResponse(serviceName, data, error, callback, true, false);
        }

        public static void CompleteWebResponse(HttpWebResponse response, byte[] responseBody, ResponseCallback callback)
        {
            WebException responseError = null;
            // Any status other than 200, including 204, is reported as a protocol error, though
            // the body is still delivered.
            if (response.StatusCode != HttpStatusCode.OK)
            {
                responseError = new WebException("HTTP status code is not OK", null, WebExceptionStatus.ProtocolError, response);
            }
            CompleteRequest(responseBody, responseError, callback);
        }

        public static ResponseCallback TryCatchResponse(ResponseCallback callback)
        {
            // If the callback throws, it is invoked a second time with null data and the
            // exception; a throw during that second call propagates out.
            return (data, error) => {
                try
                {
                    callback(data, error);
                }
                catch (Exception ex)
                {
                    CompleteRequest(null, ex, callback);
                }
            };
        }

        //
        // String Helpers
        //

        public static String TrimWhitespace(String text)
        {
            // Trims the ends and then collapses each internal whitespace run to one underscore,
            // e.g. "  a  b\tc " becomes "a_b_c".
            return Regex.Replace(text.Trim(), @"\s+", "_");
        }

        public static String Format(String text, params System.Object[] args)
        {
            // Without args the text is returned untouched, so literal braces in it cannot make
            // String.Format throw.
            if (args.Length > 0)
            {
                return String.Format(text, args);
            }
            return text;
        }

        //
        // Encoding Helpers
        //

        public static String Base64Encode(String text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static String Base64Decode(String text)
        {
            // Throws FormatException if the input is not valid Base64.
            return Encoding.UTF8.GetString(Convert.FromBase64String(text));
        }

        //
        // Runtime Helpers
        //

        public static String GetTimeStamp()
        {
            // Uses local time with hundredths of a second.
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.ff");
        }

        public static String GetStackTrace()
        {
            // Skips one frame so this method is left out of the trace; true requests file and line
            // info where symbols exist.
            return new System.Diagnostics.StackTrace(1, true).ToString();
        }

        //
        // IO Helpers
        //

        public static String GetTempFilePath(String fileName)
        {
            // Only builds the path under Unity's temporary cache directory; no file is created.
            return Path.Combine(Application.temporaryCachePath, fileName);
        }
    }
}
