using System.Collections;

namespace LanveLio
{
	/// <summary>
	/// The client's requests as coroutines that end when the response has arrived.
	/// </summary>
	internal interface IApiClientWrapper : IApiClient
	{
		IEnumerator StartSession(Response response);
		IEnumerator GetInterstitial(Response response);
		IEnumerator GetImages(InterstitialData interstitial, Response response);
		IEnumerator PutImpression(string interstitialId, InterstitialEventType eventType, Response response);
	}
}
