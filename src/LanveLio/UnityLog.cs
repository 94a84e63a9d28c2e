/*
 * Formats each message with Util.Format and hands it to UnityEngine.Debug; Debug and Info both go
 * to Debug.Log, so the engine's log cannot tell them apart.
 */
namespace LanveLio
{
	/// <summary>
	/// Writes Log's messages to the engine's log.
	/// </summary>
	internal sealed class UnityLog
	{
		public static void Debug(string text, params object[] args)
		{
			// Fully qualified because this method's own name, Debug, would otherwise hide the
			// UnityEngine class.
			UnityEngine.Debug.Log(Util.Format(text, args));
		}

		public static void Info(string text, params object[] args)
		{
			UnityEngine.Debug.Log(Util.Format(text, args));
		}

		public static void Warning(string text, params object[] args)
		{
			UnityEngine.Debug.LogWarning(Util.Format(text, args));
		}

		public static void Error(string text, params object[] args)
		{
			UnityEngine.Debug.LogError(Util.Format(text, args));
		}
	}
}
