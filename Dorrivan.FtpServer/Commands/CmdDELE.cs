/*
 * Deletes the file named by the argument through site.FtpProcessDeleteFile and answers 250 on
 * success, or 450 followed by the bracketed info text the site returns.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdDELE : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdDELE() : base(Common.E_FtpCommand.DELE)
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

                string response = null;

                // A null or empty name is answered with 501 and returns -2 without touching the
                // site.
                if (string.IsNullOrEmpty(arguments))
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R501_SyntaxErrorInParametersOrArguments);
                    cc.SendResponse(response);
                    return -2;
                }

                string sInfo = string.Empty;
                // The 450 reply carries whatever text the site wrote to sInfo, and a failed delete
                // still returns 0.
                if (site.FtpProcessDeleteFile(cc, arguments, out sInfo) == 0)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R250_RequestedFileActionOkay_Completed);
                }
                else
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R450_RequestedFileActionNotTaken) + " [" + sInfo + "]";
                }

                cc.SendResponse(response);
                return 0;
            }
            catch (Exception)
            {
                // Exceptions are answered with 550 when a connection exists and are reported as
                // -1.
                if (cc != null)
                    cc.SendResponse(Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing));

                return -1;
            }
        }
    }
}
