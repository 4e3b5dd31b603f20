using System;

namespace Dorrivan.FtpServer.Commands
{
	public class CmdCWD : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>
		public CmdCWD() : base(Common.E_FtpCommand.CWD)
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

                site.ChangeDir(cc, arguments);                

				return 0;
			}
			catch(Exception)
			{
				return -1;
			}
		}
	}
}
