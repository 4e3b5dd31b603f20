/*
 * Answers SYST with a fixed 215 text naming the enum value that WinOS.GetOS returns, followed by
 * the entry assembly's version in brackets.
 */
using System;
using Dorrivan.Tools.Common;

namespace Dorrivan.FtpServer.Commands
{
	public class CmdSYST : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>
		public CmdSYST() : base(Common.E_FtpCommand.SYST)
		{
		}

		/// <summary>
		/// Process
		/// </summary>
		/// <param name="site"></param>
		/// <param name="cc"></param>
		/// <param name="arguments"></param>
		/// <param name="onFailed"></param>
		/// <returns></returns>
		public override int Process(FtpSite site, ClientConnection cc, string arguments, Action<string> onFailed)
		{
			try
			{
                base.Process(site, cc, arguments);

                string detail = "";
				WinOS.EWinOS os = WinOS.GetOS(ref detail);

				string response = "215 UNIX emuliert by DORRIVAN FtpServer (OS = " + os.ToString() + ")";
				string version = Dorrivan.Tools.Common.Common.GetEntryAssemblyVersionInfo();
				response = response + " [" + version + "]";

				// Any exception from GetOS or the version lookup returns -1 without a reply.
				cc.SendResponse(response);
				return 0;
			}
			catch(Exception)
			{
                return -1;
			}
		}
	}
}
