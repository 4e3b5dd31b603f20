using System;
using Dorrivan.Services.CommonInterfaces;

namespace Dorrivan.LogWriter
{
	// Stufen, die die Protokoll-Analyser als int an LogTracer.WriteMessage übergeben
	public enum LogType
	{
		Info = 1,
		Error = 2
	}

	// Zugang zum Trace der Protokoll-Analyser
	public static class LogWriter
	{
		public static LogTracer LogTracer { get; } = new LogTracer();
	}

	// Trace der Protokoll-Analyser: schreibt über log4net (LoggingService) wie der Rest des Produkts.
	// level: 0 Debug, 2 Error, sonst Info
	public class LogTracer
	{
		private readonly ILoggingServiceCommon _loggingService = new Dorrivan.Services.LoggingService.LoggingService();

		public void WriteMessage(string message, string module, string method, int level)
		{
			try
			{
				string text = String.Format("{0} {1}: {2}", module, method, message);
				switch (level)
				{
					case 0:
						_loggingService.Debug(typeof(LogTracer), text);
						break;
					case (int)LogType.Error:
						_loggingService.Error(typeof(LogTracer), text);
						break;
					default:
						_loggingService.Info(typeof(LogTracer), text);
						break;
				}
			}
			catch (Exception)
			{
				// der Trace darf die Auswertung nicht abbrechen
			}
		}
	}
}
