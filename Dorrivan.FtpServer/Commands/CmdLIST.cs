/*
 * Sends a listing of the current directory over the data connection. The channel is opened first
 * and its state checked, then 150 is sent and cc.List writes the listing for BaseDirectory plus
 * CurrentSubPath.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
	public class CmdLIST : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>    
		public CmdLIST() : base(Common.E_FtpCommand.LIST)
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

                int rc = this.OpenDataChannel(site, cc);

				string response;
				// A failed OpenDataChannel gets 425 and its negative code; a channel that opened
				// but is not connected gets 426 and returns 1.
				if(rc != 0)
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R425_CantOpenDataConnection);
					cc.SendResponse(response);
                    return rc;
				}

				if(!cc.IsDataConnectionAlreadyOpen())
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R426_ConnectionClosed_TransferAborted);
					cc.SendResponse(response);
					return 1;
				}

				response = Common.CreateResponse(Common.E_ReplyCodes.R150_FileStatusOkay_AboutToOpenDataConnection);
				cc.SendResponse(response);

                rc = cc.List(cc.RefUserAccount.BaseDirectory + cc.CurrentSubPath);
				// The return value of List is passed back as is, so a failed listing returns its
				// own nonzero code after the 550 reply.
				if(rc == 0)
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R226_ClosingDataConnection);	
				}
				else
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);
				}
				
				cc.SendResponse(response);
				return rc;
			}
			catch(Exception)
			{
				return -1;
			}
		}
	}
}
