/*
 * What happened to a shown interstitial; InterstitialController reports Clicked or Closed when it
 * hides one.
 */
namespace LanveLio
{
	internal enum InterstitialEventType
	{
		Displayed,
		Clicked,
		Closed
	}
}
