/*
 * Wraps each callback-based ApiClient call as an iterator. Each one starts the request with the
 * Response's Complete as its callback, then yields null until the response is marked completed.
 */
using System.Collections;
using BrinoRo;

namespace LanveLio
{
	internal class ApiClientWrapper : ApiClient, IApiClientWrapper
	{
		public ApiClientWrapper(IHttpClient httpClient) : base(httpClient) {}

		public IEnumerator StartSession(Response response)
		{
			// Clear runs before the request because Complete may run inside the call itself, as
			// when the session check fails. In that case the loop ends without yielding.
			response.Clear();
			StartSession(response.Complete);
			while (!response.completed)
			{
				yield return null;
			}
		}

		public IEnumerator GetInterstitial(Response response)
		{
			response.Clear();
			GetInterstitial(response.Complete);
			while (!response.completed)
			{
				yield return null;
			}
		}

		public IEnumerator GetImages(InterstitialData interstitial, Response response)
		{
			response.Clear();
			GetImages(interstitial, response.Complete);
			while (!response.completed)
			{
				yield return null;
			}
		}

		public IEnumerator PutImpression(string interstitialId, InterstitialEventType eventType, Response response)
		{
			response.Clear();
			PutImpression(interstitialId, eventType, response.Complete);
			while (!response.completed)
			{
				yield return null;
			}
		}
	}
}
