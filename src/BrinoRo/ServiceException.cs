/*
 * Builds an exception for a failed call to a named service, carrying its HTTP status code and a
 * details string. FromWebException parses the response body as JSON through Serializer and takes
 * its message field and, if present, its details array. When the body is not JSON or lacks those
 * fields, it falls back to the status description or to a short prefix of the raw body.
 */
using System;
using System.Net;
using SimpleJson;

namespace BrinoRo
{
	public sealed class ServiceException : InvalidOperationException
	{
		/// <summary>
		/// Cap in bytes on how much of an unparsed body is decoded into details, so a large error
		/// page becomes at most 64 bytes of text.
		/// </summary>
		const int kMaxGenericDetailsLength = 64;
		
		public readonly string serviceName;
		public readonly int statusCode;
		public readonly string details;

		internal static ServiceException FromWebException(string serviceName, byte [] responseBody, WebException webError)
		{
			var webResponse = (HttpWebResponse) webError.Response;
			string message = null;
			string details = null;

			// Parse the body into Json.
			if (responseBody != null)
			{
				JsonObject json;
				Exception error;
				if (LanveLio.Serializer.TryDeserializeToJson(responseBody, out json, out error))
				{
					// Pull out the message and details.
					object fieldValue = null;
					if (json.TryGetValue("message", out fieldValue) && fieldValue != null)
					{
						message = fieldValue.ToString();
						if (json.TryGetValue("details", out fieldValue) && fieldValue != null)
						{
							var fieldArray = fieldValue as JsonArray;
							if (fieldArray != null && fieldArray.Count > 0)
							{
								// Each element is turned into text with ToString, and the results
								// are joined with commas, so ["a","b"] gives a,b.
								var detailArray = new string[fieldArray.Count];
								int index = 0;
								foreach (var it in fieldArray)
								{
									detailArray[index++] = it.ToString();
								}
								details = string.Join(",", detailArray);
							}
						}
					}
				}
				else
				{
					LanveLio.Log.Warning("Unable to parse {0} response from {1}: {2}", webResponse.StatusCode, serviceName, error == null ? "unknown parse error" : error.Message);
					details = System.Text.Encoding.UTF8.GetString(responseBody, 0, Math.Min(responseBody.Length, kMaxGenericDetailsLength));
				}
			}
			
			// Use generic response if no message specified.
			if (message == null)
			{
				if (webResponse.StatusCode == HttpStatusCode.Unauthorized)
				{
					message = "Unknown \"App Id\" or invalid \"App Signature\"";
				}
				else
				{
					message = webResponse.StatusDescription;
				}
			}
			if (details == null)
			{
				details = responseBody == null ? webResponse.StatusDescription : System.Text.Encoding.UTF8.GetString(responseBody, 0, Math.Min(responseBody.Length, kMaxGenericDetailsLength));
			}
			
			// Create new exception.
			return new ServiceException(serviceName, (int)webResponse.StatusCode, message, details, webError);
		}
		
		/// <summary>
		/// The message folds in all four parts: for message Not found, service auth, status 404 and
		/// details bad id, it reads Not found (auth,404): #bad id.
		/// </summary>
		public ServiceException(string serviceName, int statusCode, string message, string details, Exception innerException) : base(string.Format("{0} ({1},{2}): #{3}", message, serviceName, statusCode, details), innerException)
		{
			this.serviceName = serviceName;
			this.statusCode = statusCode;
			this.details = details;
		}
	}
}
