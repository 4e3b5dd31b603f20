/*
 * Answers QUIT with 221 and returns 0; this method does not close the control connection.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdQUIT : BaseCommand
    {
        public CmdQUIT() : base(Common.E_FtpCommand.QUIT)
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
                // Any exception, such as one from a null cc, returns -1 without a reply.
                base.Process(site, cc, arguments);

                string response = Common.CreateResponse(Common.E_ReplyCodes.R221_ServiceClosingControlConnection);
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
