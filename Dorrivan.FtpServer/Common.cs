/*
 * Holds the FTP vocabulary the server shares. It has the reply codes as an enum, a table with the
 * standard text of each code, the command names the client loop accepts, and two helpers.
 * CreateResponse turns an enum reply code into the line the server sends by looking its number up
 * in that table, so every enum value needs exactly one matching table entry. GetSrvCfgFilePath
 * resolves the server configuration file path from the application settings. TraceCurrentUserRoles
 * writes the roles of the current Windows user to a logger. All members are static and keep no
 * state between calls.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using Dorrivan.Services.CommonInterfaces;

namespace Dorrivan.FtpServer
{
	public class Common
	{
		///<summary>
		/// Hinweis: bei 110 gibt es alternativ auch Startpunkt und Länge für Restart (MARK yyyy = mmmm)
		/// In diesem Fall wird 350 Requested file action pending further information response geliefert.
		///</summary>
		public enum E_ReplyCodes
		{
			R110_RestartMarkerReply                                      = 110,
			R120_ServiceReadInNNNMinutes                                 = 120,
			R125_DataConnectionAlreadyOpen_TransferStarting              = 125,
			R150_FileStatusOkay_AboutToOpenDataConnection                = 150,
			R200_CommandOkay                                             = 200,
			R202_CommanNotImplemented_SuperfluousAtThisSite              = 202,
			R211_SystemStatusOrSystemHelpReply                           = 211,
			R212_DirectoryStatus                                         = 212,
			R213_FileStatus                                              = 213,
			R214_HelpMessage                                             = 214,
			R215_NAMESystemType                                          = 215,
			R220_ServiceReadyForNewUser                                  = 220,
			R221_ServiceClosingControlConnection                         = 221,
			R225_DataConnectionOpen_NoTransferInProgress                 = 225,
			R226_ClosingDataConnection                                   = 226,
			R227_EnteringPassiveMode_h1_h2_h3_h4_p1_p2                   = 227,
			R230_UserLoggedInProceed                                     = 230,
			R250_RequestedFileActionOkay_Completed                       = 250,
			R257_PATHNAMEcreated                                         = 257,
			R331_UserNameOkay_NeedPassword                               = 331,
			R332_NeedAccountForLogin                                     = 332,
			R350_RequestedFileActionPendingFurtherInformation            = 350,
			R421_ServiceNotAvailable_ClosingControlConnection            = 421,
			R425_CantOpenDataConnection                                  = 425,
			R426_ConnectionClosed_TransferAborted                        = 426,
			R450_RequestedFileActionNotTaken                             = 450,
			R451_RequestedActionAborted_LocalErrorInProcessing           = 451,
			R452_RequestedActionNotTaken_InsufficientStorageSpaceInSystem= 452,
			R500_SyntaxError_CommandUnrecognized                         = 500,
			R501_SyntaxErrorInParametersOrArguments                      = 501,
			R502_CommandNotImplemented                                   = 502,
			R503_BadSequenceOfCommands                                   = 503,
			R504_CommandNotImplementedForThatParameter                   = 504,
			R530_NotLoggedIn                                             = 530,
			R532_NeedAccountForStoringFiles                              = 532,
			R550_RequestedActionNotTaken_LocalErrorInProcessing          = 550,
			R551_RequestedActionAborted_PageTypeUnknown                  = 551,
			R552_RequestedFileActionAborted                              = 552,
			R553_RequestedActionNotTaken_FileNameNotAllowed              = 553
		}

		/// <summary>
		/// Each key may appear only once, because CreateResponse reads it with Single, which throws
		/// on a duplicate. Every text begins with a space, so a reply with default text has two
		/// spaces after the code, e.g. '200  Command okay.'.
		/// </summary>
		public static readonly KeyValuePair<Int32, String>[] ReplyCodes =
		{
			new KeyValuePair<Int32, String>(110, " Restart marker reply."),
			new KeyValuePair<Int32, String>(120, " Service ready in nnn minutes."),
			new KeyValuePair<Int32, String>(125, " Data connection already open; transfer starting."),
			new KeyValuePair<Int32, String>(150, " File status okay; about to open data connection."),
			new KeyValuePair<Int32, String>(200, " Command okay."),
			new KeyValuePair<Int32, String>(202, " Command not implemented, superfluous at this site."),
			new KeyValuePair<Int32, String>(211, " System status, or system help reply."),
			new KeyValuePair<Int32, String>(212, " Directory status."),
			new KeyValuePair<Int32, String>(213, " File status."),
			new KeyValuePair<Int32, String>(214, " Help message."),
			new KeyValuePair<Int32, String>(215, " NAME system type."),
			new KeyValuePair<Int32, String>(220, " Service ready for new user."),
			new KeyValuePair<Int32, String>(221, " Service closing control connection."),
			new KeyValuePair<Int32, String>(225, " Data connection open; no transfer in progress."),
			new KeyValuePair<Int32, String>(226, " Closing data connection."),
			new KeyValuePair<Int32, String>(227, " Entering Passive Mode (h1,h2,h3,h4,p1,p2)."),
			new KeyValuePair<Int32, String>(230, " User logged in, proceed."),
			new KeyValuePair<Int32, String>(250, " Requested file action okay, completed."),
			new KeyValuePair<Int32, String>(257, " 'PATHNAME' created."),
			new KeyValuePair<Int32, String>(331, " User name okay, need password."),
			new KeyValuePair<Int32, String>(332, " Need account for login."),
			new KeyValuePair<Int32, String>(350, " Requested file action pending further information."),
			new KeyValuePair<Int32, String>(421, " Service not available, closing control connection."),
			new KeyValuePair<Int32, String>(425, " Can't open data connection."),
			new KeyValuePair<Int32, String>(426, " Connection closed; transfer aborted."),
			new KeyValuePair<Int32, String>(450, " Requested file action not taken."),
			new KeyValuePair<Int32, String>(451, " Requested action aborted: local error in processing."),
			new KeyValuePair<Int32, String>(452, " Requested action not taken. Insufficient storage space in system"),
			new KeyValuePair<Int32, String>(500, " Syntax error, command unrecognized."),
			new KeyValuePair<Int32, String>(501, " Syntax error in parameters or arguments."),
			new KeyValuePair<Int32, String>(502, " Command not implemented."),
			new KeyValuePair<Int32, String>(503, " Bad sequence of commands."),
			new KeyValuePair<Int32, String>(504, " Command not implemented for that parameter."),
			new KeyValuePair<Int32, String>(530, " Not logged in."),
			new KeyValuePair<Int32, String>(532, " Need account for storing files."),
			new KeyValuePair<Int32, String>(550, " Requested action not taken. local error in processing."),
			new KeyValuePair<Int32, String>(551, " Requested action aborted: page type unknown."),
			new KeyValuePair<Int32, String>(552, " Requested file action aborted."),
			new KeyValuePair<Int32, String>(553, " Requested action not taken. File name not allowed.")
		};

		/// <summary>
		/// FtpSite matches the upper-cased first word of each client line against these names, so a
		/// command is only accepted if its name is listed here. The order of the members sets their
		/// numeric values.
		/// </summary>
		public enum E_FtpCommand
		{
			USER,
			PASS,
			ACCT,
			CWD,
			CDUP,
			SMNT,
			QUIT,
			REIN,
			PORT,
			PASV,
			TYP,
			TYPE,
			STRU,
			MODE,
			RETR,
			STOR,
			STOU,
			APPE,
			ALLO,
			REST,
			RNFR,
			RNTO,
			ABOR,
			DELE,
			RMD,
			MKD,
			PWD,
			LIST,
			NLST,
			SITE,
			SIZE,
			SYST,
			STAT,
			HELP,
			NOOP
		}

		public static String CreateResponse(E_ReplyCodes rC, bool defaultTxt)
		{
			// The code is looked up by its numeric value; a number cast into the enum without a
			// table entry gives null.
			IEnumerable<KeyValuePair<Int32, String>> tmpEnum = Common.ReplyCodes.Where(o => o.Key == (int)rC);
			if (!tmpEnum.Any())
			{
				return null;
			}
			// Single throws if the table holds the key twice, and nothing here catches that
			// exception.
			KeyValuePair<Int32, String> retValDic = tmpEnum.Single();
			// The key is formatted as plain digits, e.g. R530_NotLoggedIn without default text
			// gives just '530', so callers such as ChangeDir can append their own text.
			String retVal = retValDic.Key.ToString(System.Globalization.CultureInfo.CurrentCulture);
			if (defaultTxt)
			{
				retVal = retVal + " " + retValDic.Value;
			}
			return retVal;
		}

		/// <summary>
		/// Shorthand that always appends the table text.
		/// </summary>
		public static String CreateResponse(E_ReplyCodes rC)
		{
			return CreateResponse(rC, true);
		}

		public static string GetSrvCfgFilePath()
		{
			try
			{
				// A missing setting gives null here, so IndexOf throws and the catch returns null.
				string cfgFileName = ConfigurationManager.AppSettings["ServerConfigurationFileName"];

				string retVal;
				// Only a placeholder at the very start is replaced, e.g.
				// '${ALLUSERSPROFILE}/Dorrivan/srv.xml' becomes the common application data folder
				// followed by '/Dorrivan/srv.xml'. A placeholder anywhere else is left as it is.
				if(cfgFileName.IndexOf("${ALLUSERSPROFILE}", StringComparison.Ordinal) == 0)
				{
					retVal = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
					retVal += cfgFileName.Substring("${ALLUSERSPROFILE}".Length);
				}
				else
				{
					retVal = cfgFileName;
				}
				// Forward slashes become backslashes, so the example above ends in
				// '\Dorrivan\srv.xml'.
				retVal = retVal.Replace('/', '\\');
				return retVal;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Returns -2 without a logger, -1 when reading the roles or logging throws, and 0
		/// otherwise. It also returns 0 when no roles come back and nothing is logged.
		/// </summary>
		public static int TraceCurrentUserRoles(ILoggingServiceCommon loggingService)
		{
			try
			{
				if(loggingService == null)
				{
					return -2;
				}

				int iter = 0;
				string userName = null;
				string domain = null;
				// userName and domain are filled through ref by the call; only userName is logged.
				string[] roles = Dorrivan.Tools.Common.WinOS.GetCurrentUserRoles(ref userName, ref domain);
				if(roles != null)
				{
					loggingService.InfoFormat(typeof(Common), "{0} - current roles from current user {1}: ", MethodBase.GetCurrentMethod().Name, userName);
					// Numbering starts at 1, so each line reads like '1.) TraceCurrentUserRoles
					// <role>'.
					iter = 1;
					foreach (var role in roles)
					{
						loggingService.InfoFormat(typeof(Common), "{0}.) {1} {2}", iter++, MethodBase.GetCurrentMethod().Name, role);
					}
				}
				
				return 0;
			}
			catch (Exception ex)
			{
				if(loggingService != null)
				{
					loggingService.Error(typeof(Common), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
				}
				return -1;
			}
		}
	}
}
