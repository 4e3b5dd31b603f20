/*
 * Builds on the shared logging service around a log4net file appender. One constructor records the
 * path of the first file appender already configured. The other configures log4net from the
 * application config and points a named appender at a per-instance file. The User methods tag
 * messages with OnlyUserInfoIdent, write them through the base Write and raise EventNewEntry with
 * the same tagged text. DeleteLogFilesOlderThanDays builds a wildcard from the named appender's
 * file and removes old matching files in its directory.
 */
using System;
using System.IO;
using Dorrivan.Services.LoggingService;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Repository;
using Dorrivan.Tools.Files;

namespace Dorrivan.FtpServer
{
	///<summary>
	/// LoggingService
	///</summary>
	public class FtpLoggingService : LoggingService
	{
		public delegate void DelegateNewEntry(object sender, string entry);

		public event DelegateNewEntry EventNewEntry;

		/// <summary>
		/// Prefix on entries written by UserInfo, UserWarn and UserError, so readers of the log
		/// file or of EventNewEntry can pick them out.
		/// </summary>
		public const string OnlyUserInfoIdent = "[*UI*]";
		private readonly string _filePath;

		public void UserInfo(Type executingType, object message)
		{
			string messageResult = OnlyUserInfoIdent + ObjectToString(message);
			Write(MessageType.Info, executingType, messageResult);
			if (EventNewEntry != null)
			{
				EventNewEntry(this, messageResult);
			}
		}

		public void UserWarn(Type executingType, object message)
		{
			string messageResult = OnlyUserInfoIdent + ObjectToString(message);
			Write(MessageType.Warn, executingType, messageResult);
			if (EventNewEntry != null)
			{
				EventNewEntry(this, messageResult);
			}
		}

		public void UserError(Type executingType, object message)
		{
			string messageResult = OnlyUserInfoIdent + ObjectToString(message);
			Write(MessageType.Error, executingType, messageResult);
			if (EventNewEntry != null)
			{
				EventNewEntry(this, messageResult);
			}
		}

		public FtpLoggingService() 
		{
			ILoggerRepository backupLogRepo = LogManager.GetRepository();
			if (null == backupLogRepo)
			{
				throw new Exception("LogManager.GetRepository() failed");
			}

			IAppender[] appenders = backupLogRepo.GetAppenders();
			if (null == appenders)
			{
				throw new Exception("GetAppenders() failed");
			}
			// Uses the first FileAppender of the default repository; if there is none, the
			// constructor throws.
			if(!(Array.Find(appenders, a => a is FileAppender) is FileAppender fileAppender))
			{
				throw new Exception("no FileAppender");
			}
			_filePath = fileAppender.File;
		}

		private int DeleteFiles(string dir, DateTime olderThan, string wildCards)
		{
			try
			{
				String[] files = Directory.GetFiles(dir, wildCards);
				// Returns 1 when nothing matches the wildcard, 0 after a pass over the matches,
				// and -1 if listing the directory fails.
				if(files.GetLength(0) == 0)
				{
					return 1;
				}
				foreach (string file in files)
				{
					try
					{
						FileInfo fi = new FileInfo(file);
						// Files created after the cutoff are kept; a file that cannot be read or
						// deleted is skipped without stopping the loop.
						if(fi.CreationTime > olderThan)
						{
							continue;
						}
						File.Delete(file);
					}
					catch (Exception)
					{
						
					}
				}
				return 0;
			}
			catch (Exception)
			{
				return -1;
			}
		}

		public int DeleteLogFilesOlderThanDays(string appenderName, int olderThanDays, char? suffixTrennzeichen)
		{
			try
			{
				FileAppender fa = GetFileAppender(appenderName);
				if(fa == null)
				{
					return -2;
				}
				string dirName = Path.GetDirectoryName(fa.File);
				string wc = Path.GetFileName(fa.File);
				if(suffixTrennzeichen != null)
				{
					// Cuts the file name after the first delimiter so suffixed siblings match too,
					// e.g. "ftp_3.log" with '_' gives "ftp_" and the pattern "ftp_*.log*". If
					// there is no delimiter, or it sits at position 0, the full name is used.
					int delimPos = wc.IndexOf(suffixTrennzeichen.Value);
					if(delimPos > 0)
					{
						wc = wc.Substring(0, delimPos + 1);
					}
				}
				DateTime olderThan = DateTime.Now.AddDays(-olderThanDays);
				return DeleteFiles(dirName, olderThan, wc + "*.log*");
			}
			catch (Exception)
			{
				return -1;
			}
		}

		private static FileAppender GetFileAppender(string appenderName)
		{
			try
			{
				IAppender[] appenders = LogManager.GetRepository().GetAppenders();
				FileAppender fa = null;
				// Returns the first appender with the given name cast to FileAppender. Returns
				// null if no name matches, the match is not a FileAppender, or the lookup throws.
				foreach (IAppender appender in appenders)
				{
					if(appender.Name == appenderName)
					{
						fa = appender as FileAppender;
						break;
					}
				}
				
				return fa;
			}
			catch (Exception)
			{
				return null;
			}
		}

		public string FilePath
		{
			get
			{
				return _filePath;
			}
		}

		public FtpLoggingService(int fileSuffix, string appenderName)
		{
			XmlConfigurator.Configure();
			FileAppender fileAppender = GetFileAppender(appenderName);
			if(fileAppender == null)
			{
				throw new Exception("fileAppender is NULL");
			}
			string tmpFile = fileAppender.File;
			// erstellt ein Log-File für jede Instanz, Endung ist die com-Port ADR
			string fName = Path.GetFileNameWithoutExtension(tmpFile);
			// Inserts the suffix before the extension, e.g. "logs\ftp.log" with 3 becomes
			// "logs\ftp_3.log".
			fName = fName + "_" + fileSuffix + Path.GetExtension(tmpFile);
			string newFilePath = Path.Combine(Path.GetDirectoryName(fileAppender.File), fName);

			fileAppender.File = newFilePath;
			// ActivateOptions makes log4net reopen the appender at the new path; afterwards the
			// old path is deleted, since configuring may already have created that file.
			fileAppender.ActivateOptions();
			_filePath = newFilePath;

			// Versuch ein leeres Log-File nach der Initialisierung zu löschen
			try
			{
				File.Delete(tmpFile);
			}
			catch (Exception)
			{
				
			}
		}
	}
}
