/*
 * First half of a rename: the old name is stored on the CmdRNTO instance that the site returns for
 * RNTO, and the client is told with 350 to send the new name.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdRNFR : BaseCommand
    {
        public CmdRNFR() : base(Common.E_FtpCommand.RNFR)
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
            base.Process(site, cc, arguments);

            CmdRNTO cmdRNTO = null;
            try
            {
                cmdRNTO = site.GetFtpCommand(Common.E_FtpCommand.RNTO) as CmdRNTO;
                if (cmdRNTO == null)
                {
                    throw new Exception("'CmdRNTO' not found in list of commands");
                }
                cmdRNTO.OldFileName = arguments;

                string response = Common.CreateResponse(Common.E_ReplyCodes.R350_RequestedFileActionPendingFurtherInformation);
                cc.SendResponse(response);
                return 0;
            }
            catch (Exception)
            {
                // On failure the stored name is cleared again, so that RNTO instance sees no old
                // name and answers 500; no reply is sent here and -1 is returned.
                if (cmdRNTO != null)
                    cmdRNTO.OldFileName = null;

                return -1;
            }
        }
    }
}
