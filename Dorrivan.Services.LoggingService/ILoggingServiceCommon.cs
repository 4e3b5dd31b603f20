/*
 * Declares the logging contract: a property for the log file path, plus five severity levels
 * (Debug, Info, Warn, Error, Fatal) with four overloads each. The overloads take a plain message,
 * a message with an exception, a composite format string, or a format string with an
 * IFormatProvider. Every call also receives the Type of the calling code.
 */
using System;

namespace Dorrivan.Services.CommonInterfaces
{
	public interface ILoggingServiceCommon
	{
		/// <summary>
		/// LoggingService returns null here, rather than throwing, when no file appender can be
		/// found.
		/// </summary>
		string FileAppenderFilePath { get; }

		void Debug(Type executingType, object message);
		void Debug(Type executingType, object message, Exception exception);
		void DebugFormat(Type executingType, string format, params object[] args);
		void DebugFormat(Type executingType, IFormatProvider provider, string format, params object[] args);

		void Info(Type executingType, object message);
		void Info(Type executingType, object message, Exception exception);
		void InfoFormat(Type executingType, string format, params object[] args);
		void InfoFormat(Type executingType, IFormatProvider provider, string format, params object[] args);

		void Warn(Type executingType, object message);
		void Warn(Type executingType, object message, Exception exception);
		void WarnFormat(Type executingType, string format, params object[] args);
		void WarnFormat(Type executingType, IFormatProvider provider, string format, params object[] args);

		void Error(Type executingType, object message);
		void Error(Type executingType, object message, Exception exception);
		void ErrorFormat(Type executingType, string format, params object[] args);
		void ErrorFormat(Type executingType, IFormatProvider provider, string format, params object[] args);

		void Fatal(Type executingType, object message);
		void Fatal(Type executingType, object message, Exception exception);
		void FatalFormat(Type executingType, string format, params object[] args);
		void FatalFormat(Type executingType, IFormatProvider provider, string format, params object[] args);
	}
}
