/*
 * Implements the logging contract on top of log4net. The constructor configures log4net from the
 * application's config file. Each public method turns its arguments into one string and passes it,
 * with a severity, through Write to WriteEntry. WriteEntry picks a static helper that fetches a
 * log4net logger named after the caller type's full name and logs at that level.
 * FileAppenderFilePath reads the output path of the first file appender, and
 * SpecialFolderPatternConverter lets a log4net pattern write a Windows special-folder path.
 */
using System;
using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Util;
using System.IO;
using System.Diagnostics;

namespace Dorrivan.Services.LoggingService
{
	public class LoggingService : Dorrivan.Services.CommonInterfaces.ILoggingServiceCommon
	{
		/// <summary>
		/// Internal severity tag, chosen by each public overload and turned back into a log4net
		/// call in WriteEntry.
		/// </summary>
		protected enum MessageType { Debug, Error, Warn, Info, Fatal };

		public LoggingService()
		{
			// log4net state is global, so each new instance configures the same repository again
			// instead of getting its own.
			XmlConfigurator.Configure();
		}

		// The path of the current file appender log file.
		// returns null in case of an error.
		public string FileAppenderFilePath
		{
		    // Every failure step raises an exception that the catch below turns into null, so
		    // callers only need to test for null.
		    get
		    {
                try
                {
                    log4net.Repository.ILoggerRepository rep = log4net.LogManager.GetRepository();
                    if (rep == null)
                    {
                        throw new Exception("LogManager.GetRepository() failed");
                    }
                    
                    log4net.Appender.IAppender[] appenders = rep.GetAppenders();
                    if (appenders == null)
                    {
                        throw new Exception("GetAppenders() failed");
                    }

                    // Array.Find returns the first match, and subclasses count as a match: with a
                    // ConsoleAppender and a RollingFileAppender configured, the
                    // RollingFileAppender is picked because it derives from FileAppender.
                    FileAppender appenderFile = Array.Find(appenders, a => a is FileAppender) as FileAppender;
                    if (appenderFile == null)
                    {
                        throw new Exception("no FileAppender");
                    }
                    return appenderFile.File;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

		/// <summary>
		/// DebuggerStepThrough makes the debugger step over this method and the other marked
		/// logging methods, so stepping into a log call lands back in the caller.
		/// </summary>
		[DebuggerStepThrough]
		public void Debug(System.Type executingType, object message)
		{
			Write(MessageType.Debug, executingType, ObjectToString(message));
		}


		[DebuggerStepThrough]
		public void Debug(System.Type executingType, object message, System.Exception exception)
		{
			// String.Format turns a null message into an empty string, while a null exception
			// becomes "(null)". For example, "Open failed" with an IOException gives "Open failed
			// Exception: " followed by the exception's ToString text, including its type, message
			// and stack trace.
			String messageString = String.Format("{0} Exception: {1}", message, ObjectToString(exception));
			Write(MessageType.Debug, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void DebugFormat(System.Type executingType, string format, params object[] args)
		{
			// A malformed format, or a placeholder index beyond args (for example "{1}" with one
			// argument), throws FormatException, and that exception reaches the caller uncaught.
			String messageString = String.Format(format, args);
			Write(MessageType.Debug, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void DebugFormat(System.Type executingType, IFormatProvider provider, string format, params object[] args)
		{
			// The provider decides culture formatting: "{0:N2}" of 1234.5 gives "1,234.50" with
			// the invariant culture but "1.234,50" with a German culture.
			String messageString = String.Format(provider, format, args);
			Write(MessageType.Debug, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void Error(System.Type executingType, object message)
		{
			Write(MessageType.Error, executingType, ObjectToString(message));

		}

		[DebuggerStepThrough]
		public void Error(System.Type executingType, object message, System.Exception exception)
		{
			String messageString = String.Format("{0} Exception: {1}", message, ObjectToString(exception));
			Write(MessageType.Error, executingType, messageString);
		}

		public void ErrorFormat(System.Type executingType, string format, params object[] args)
		{
			String messageString = String.Format(format, args);
			Write(MessageType.Error, executingType, messageString);

		}


		[DebuggerStepThrough]
		public void ErrorFormat(System.Type executingType, IFormatProvider provider, string format, params object[] args)
		{
			String messageString = String.Format(provider, format, args);
			Write(MessageType.Error, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void Fatal(System.Type executingType, object message)
		{
			Write(MessageType.Fatal, executingType, ObjectToString(message));
		}


		[DebuggerStepThrough]
		public void Fatal(System.Type executingType, object message, System.Exception exception)
		{
			String messageString = String.Format("{0} Exception: {1}", message, ObjectToString(exception));
			Write(MessageType.Fatal, executingType, messageString);
		}

		[DebuggerStepThrough]
		public void FatalFormat(System.Type executingType, string format, params object[] args)
		{
			String messageString = String.Format(format, args);
			Write(MessageType.Fatal, executingType, messageString);

		}


		[DebuggerStepThrough]
		public void FatalFormat(System.Type executingType, IFormatProvider provider, string format, params object[] args)
		{
			String messageString = String.Format(provider, format, args);
			Write(MessageType.Fatal, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void Info(System.Type executingType, object message)
		{
			Write(MessageType.Info, executingType, ObjectToString(message));
		}

		[DebuggerStepThrough]
		public void Info(System.Type executingType, object message, System.Exception exception)
		{
			String messageString = String.Format("{0} Exception: {1}", message, ObjectToString(exception));
			Write(MessageType.Info, executingType, messageString);
		}


		[DebuggerStepThrough]
		public void InfoFormat(System.Type executingType, string format, params object[] args)
		{
			String messageString = String.Format(format, args);
			Write(MessageType.Info, executingType, messageString);

		}


		[DebuggerStepThrough]
		public void InfoFormat(System.Type executingType, IFormatProvider provider, string format, params object[] args)
		{
			String messageString = String.Format(provider, format, args);
			Write(MessageType.Info, executingType, messageString);
		}

		[DebuggerStepThrough]
		public void Warn(System.Type executingType, object message)
		{
			Write(MessageType.Warn, executingType, ObjectToString(message));
		}

		[DebuggerStepThrough]
		public void Warn(System.Type executingType, object message, System.Exception exception)
		{
			// The explicit null test gives the same "(null)" text that ObjectToString would
			// produce, so Warn output matches the other levels.
			string messageString = String.Format("{0} Exception: {1}", message, exception == null ? "(null)" : ObjectToString(exception));
			Write(MessageType.Warn, executingType, messageString);
		}

		[DebuggerStepThrough]
		public void WarnFormat(System.Type executingType, string format, params object[] args)
		{
			String messageString = String.Format(format, args);
			Write(MessageType.Warn, executingType, messageString);

		}

		[DebuggerStepThrough]
		public void WarnFormat(System.Type executingType, IFormatProvider provider, string format, params object[] args)
		{
			String messageString = String.Format(provider, format, args);
			Write(MessageType.Warn, executingType, messageString);
		}


		// Write to the log file
		[DebuggerStepThrough]
		protected static void Write(MessageType messageType, System.Type executingType, string message)
		{
			// Both Write and WriteEntry are static, so logging uses no instance state beyond
			// log4net's global configuration.
			WriteEntry(messageType, executingType, message);
		}

		[DebuggerStepThrough]
		protected static void WriteEntry(MessageType messageType, System.Type executingType, string message)
		{
			switch (messageType)
			{
				case MessageType.Debug:
					// The type's full name becomes the logger name, so log4net configuration can
					// set levels per class. For example, typeof(LogTracer) logs under
					// "Dorrivan.LogWriter.LogTracer". A null executingType throws here.
					Debug(executingType.FullName, message);
					break;
				case MessageType.Info:
					Info(executingType.FullName, message);
					break;
				case MessageType.Warn:
					Warn(executingType.FullName, message);
					break;
				case MessageType.Error:
					Error(executingType.FullName, message);
					break;
				case MessageType.Fatal:
					Fatal(executingType.FullName, message);
					break;
				default:
					// Reached only for a MessageType value outside the five named members.
					throw new ApplicationException("logging type  not implemented");
			}

		}

		// Convert an objects to string form
		[DebuggerStepThrough]
		protected static string ObjectToString(object o)
		{
			// Lets the plain-message overloads accept null without throwing.
			return o == null ? "(null)" : o.ToString();
		}

		[DebuggerStepThrough]
		private static void Debug(string logger, object message)
		{
			// log4net returns the same logger object for the same name, and it writes the entry
			// only if the configured level for that logger allows it.
			log4net.ILog log = log4net.LogManager.GetLogger(logger);

			log.Debug(message);
		}

		[DebuggerStepThrough]
		private static void Error(string logger, object message)
		{
			log4net.ILog log = log4net.LogManager.GetLogger(logger);

			log.Error(message);
		}

		[DebuggerStepThrough]
		private static void Fatal(string logger, object message)
		{
			log4net.ILog log = log4net.LogManager.GetLogger(logger);

			log.Fatal(message);
		}
		[DebuggerStepThrough]
		private static void Info(string logger, object message)
		{
			log4net.ILog log = log4net.LogManager.GetLogger(logger);

			log.Info(message);
		}

		[DebuggerStepThrough]
		private static void Warn(string logger, object message)
		{
			log4net.ILog log = log4net.LogManager.GetLogger(logger);

			log.Warn(message);
		}

	}

	/// <summary>
	/// log4net pattern converter that writes the folder path named by its option. For example, the
	/// option "ApplicationData" writes the current user's application-data folder.
	/// </summary>
	public class SpecialFolderPatternConverter : PatternConverter
	{
		/// <summary>
		/// Enum.Parse ignores case here, so "applicationdata" also works. A name that is not a
		/// SpecialFolder member throws ArgumentException while the pattern is rendered.
		/// </summary>
		protected override void Convert(
			TextWriter writer, object state)
		{
			// get the special folder from the converter's option
			Environment.SpecialFolder folder =
				(Environment.SpecialFolder)Enum.Parse(
					typeof(Environment.SpecialFolder),
					this.Option, true);

			// write the output
			writer.Write(Environment.GetFolderPath(folder));
		}
	}
}
