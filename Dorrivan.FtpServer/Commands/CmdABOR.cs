using System;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// ABORT tells the server to abort the previous FTP service command and any associated transfer of data.
    /// </summary>
    public class CmdABOR : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdABOR() : base(Common.E_FtpCommand.ABOR)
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

                string response = Common.CreateResponse(Common.E_ReplyCodes.R426_ConnectionClosed_TransferAborted);
                cc.SendResponse(response);

                cc.CloseDataConnection();

                response = Common.CreateResponse(Common.E_ReplyCodes.R226_ClosingDataConnection);
                cc.SendResponse(response);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
