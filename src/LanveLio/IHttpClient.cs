using BrinoRo;

namespace LanveLio
{
	/// <summary>
	/// Sends requests off the calling thread and ends each with its callback once.
	/// </summary>
	internal interface IHttpClient
	{
		string userAgent { get; set; }
		string apiVersionMimeType { get; set; }
		int requestTimeoutMs { get; set; }

		void Get(string path, ResponseCallback callback);
		void Post(string path, byte[] body, string contentType, ResponseCallback callback);
		void Put(string path, byte[] body, string contentType, ResponseCallback callback);
	}
}
