/*
 * Orientation of a creative; its enum name forms part of each creative's dictionary key in
 * InterstitialData.
 */
namespace LanveLio
{
	internal enum CreativeOrientation
	{
		Portrait,
		Landscape
	}
}
