using System;

namespace Dorrivan.FtpServer.Commands
{
	public class CmdTYP : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>
		public CmdTYP() : base(Common.E_FtpCommand.TYP)
		{
		}

		/// <summary>
        /// http://nsftools.com/tips/RawFTP.htm#ftp-commands-TYPE <br/>
        /// This does not affect text you send in the command channel, 
        /// it only determines how files are transferred on the data line. <br/>
        /// The "Type" command determines whether or not a file gets translated to ASCII on the way over. 
        /// For example, if you want to upload a file and make sure that no Unix carriage-return/linefeed 
        /// translation is taking place, you would do: <br/>
        /// TYPE I  (or TYPE I N) <br/>
        /// PORT 192,168,200,200,7,138 <br/>
        /// STOR file.bin <br/>
        /// The "I" parameter refers to Image transfers (otherwise known as binary file transfers - 
        /// it also covers the case where you don't want a file to be changed). 
        /// The "N" parameter is optional, and means that the file is transferred "non print" in ASCII.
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

                string response = "200 Type set to " + arguments;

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
