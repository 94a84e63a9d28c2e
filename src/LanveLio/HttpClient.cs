using System;
using System.IO;
using System.Net;
using System.Threading;
using BrinoRo;

namespace LanveLio
{
	/// <summary>
	/// Sends each request on a thread of its own. A relative path joins the endpoint; the
	/// client made without an endpoint takes absolute urls and sends no authorization.
	/// </summary>
	internal class HttpClient : IHttpClient
	{
		private readonly string m_ApiEndPoint;
		private readonly string m_Authorization;

		public string userAgent { get; set; }
		public string apiVersionMimeType { get; set; }
		public int requestTimeoutMs { get; set; }

		public HttpClient() : this(null, null, null) {}

		public HttpClient(string apiEndPoint, string appId, string appSignature)
		{
			m_ApiEndPoint = apiEndPoint;
			if (appId != null)
			{
				m_Authorization = "Basic " + Util.Base64Encode(appId + ":" + appSignature);
			}
			requestTimeoutMs = CloudConstants.kAdsRequestTimeoutMs;
		}

		public void Get(string path, ResponseCallback callback)
		{
			Send("GET", path, null, null, callback);
		}

		public void Post(string path, byte[] body, string contentType, ResponseCallback callback)
		{
			Send("POST", path, body, contentType, callback);
		}

		public void Put(string path, byte[] body, string contentType, ResponseCallback callback)
		{
			Send("PUT", path, body, contentType, callback);
		}

		private void Send(string method, string path, byte[] body, string contentType, ResponseCallback callback)
		{
			var thread = new Thread(() => Request(method, path, body, contentType, callback));
			thread.IsBackground = true;
			thread.Start();
		}

		/// <summary>
		/// A response ends through Util.CompleteWebResponse; a WebException that carries one ends
		/// with its body and the exception; any other failure with null data.
		/// </summary>
		private void Request(string method, string path, byte[] body, string contentType, ResponseCallback callback)
		{
			HttpWebResponse response = null;
			byte[] responseBody = null;
			Exception error = null;
			try
			{
				var request = (HttpWebRequest)WebRequest.Create(GetUrl(path));
				request.Method = method;
				request.Timeout = requestTimeoutMs;
				request.ReadWriteTimeout = requestTimeoutMs;
				request.UserAgent = userAgent;
				request.Accept = apiVersionMimeType;
				request.ServerCertificateValidationCallback = CertificateValidator.callback;
				if (m_Authorization != null)
				{
					request.Headers[HttpRequestHeader.Authorization] = m_Authorization;
				}
				if (body != null)
				{
					request.ContentType = contentType;
					using (var stream = request.GetRequestStream())
					{
						stream.Write(body, 0, body.Length);
					}
				}
				response = (HttpWebResponse)request.GetResponse();
				responseBody = ReadBody(response);
			}
			catch (WebException ex) when (ex.Response != null)
			{
				responseBody = ReadBody(ex.Response);
				error = ex;
			}
			catch (Exception ex)
			{
				response = null;
				responseBody = null;
				error = ex;
			}

			if (response != null)
			{
				Util.CompleteWebResponse(response, responseBody, callback);
			}
			else
			{
				Util.CompleteRequest(responseBody, error, callback);
			}
		}

		private string GetUrl(string path)
		{
			if (Uri.IsWellFormedUriString(path, UriKind.Absolute))
			{
				return path;
			}
			return m_ApiEndPoint.TrimEnd('/') + "/" + path;
		}

		/// <summary>
		/// Reads the body and closes its stream; the response itself stays open, since the
		/// error handling reads its status afterwards.
		/// </summary>
		private static byte[] ReadBody(WebResponse response)
		{
			using (var stream = response.GetResponseStream())
			using (var memory = new MemoryStream())
			{
				stream.CopyTo(memory);
				return memory.ToArray();
			}
		}
	}
}
