/*
 * Forwards any value to one shared NLog logger through a static method per severity level, so
 * callers never handle a logger instance themselves.
 */
using NLog;

namespace FENRODOR.XF.Core.Utility
{
	public sealed class LogHelper
	{
		private readonly static Logger Logger;

		static LogHelper()
		{
			// GetCurrentClassLogger names the logger after this class, so every entry is
			// attributed to LogHelper rather than to the code that called it.
			Logger = LogManager.GetCurrentClassLogger();
		}

		public static void Trace<T>(T value)
		{
			Logger.Trace<T>(value);
		}

		public static void Debug<T>(T value)
		{
			Logger.Debug<T>(value);
		}

		public static void Info<T>(T value)
		{
			Logger.Info<T>(value);
		}

		public static void Warn<T>(T t)
		{
			Logger.Warn<T>(t);
		}

		public static void Error<T>(T value)
		{
			Logger.Error<T>(value);
		}
	}
}
