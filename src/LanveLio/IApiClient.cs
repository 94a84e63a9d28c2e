/*
 * Requests of the ad client, each ending through a ResponseCallback with either data or an error;
 * sessionStarted and sourceId expose what the session has set up.
 */
using BrinoRo;

namespace LanveLio
{
	internal interface IApiClient
	{
		bool sessionStarted { get; }
		string sourceId { get; }

		void StartSession(ResponseCallback callback);
		void GetInterstitial(ResponseCallback callback);
		void GetImages(InterstitialData interstitial, ResponseCallback callback);
		void PutImpression(string interstitialId, InterstitialEventType eventType, ResponseCallback callback);
	}
}
