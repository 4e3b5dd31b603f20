using System;

namespace Dorrivan.FtpServer.Commands
{
	/// <summary>
	/// MKD makes a working directory from a non-working (new) directory.
	/// </summary>
	public class CmdMKD : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>     
		public CmdMKD() : base(Common.E_FtpCommand.MKD)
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

                if (site.MakeDir(cc, arguments) < 0)
				{
					string response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing, true);
					cc.SendResponse(response);
				}

				return 0;
			}
			catch(Exception)
			{
				return -1;
			}
		}
	}
}
