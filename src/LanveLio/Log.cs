/*
 * Filters log calls by a static severity threshold before passing them to UnityLog. A call is
 * forwarded only when level is at or below its own severity, so None silences all four methods and
 * All lets everything through.
 */
namespace LanveLio
{
	internal sealed class Log
	{
		public enum Level
		{
			All,
			Debug,
			Info,
			Warning,
			Error,
			None
		}	    
	    
		/// <summary>
		/// Until set, this holds the enum's default, All, so every call is forwarded.
		/// </summary>
		public static Log.Level level
		{
			get;
			set;
		}
		
		public static bool debugEnabled
		{
			get
			{
				return Log.level <= Log.Level.Debug;
			}
		}

		public static void Debug (string text, params object[] args)
		{
			if (Log.level <= Log.Level.Debug)
			{
			    UnityLog.Debug(text, args);
			}
		}

		public static void Info (string text, params object[] args)
		{
			if (Log.level <= Log.Level.Info)
			{
			    UnityLog.Info(text, args);
			}
		}
		
		public static void Warning (string text, params object[] args)
		{
			if (Log.level <= Log.Level.Warning)
			{
			    UnityLog.Warning(text, args);
			}
		}

		public static void Error (string text, params object[] args)
		{
			if (Log.level <= Log.Level.Error)
			{
			    UnityLog.Error(text, args);
			}
		}
	}
}
