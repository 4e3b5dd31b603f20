/*
 * Removes the directory named by the argument through site.RemoveDir and answers 250 on success,
 * or 550 followed by the info text the site returns.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdRMD : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdRMD() : base(Common.E_FtpCommand.RMD)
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

                string sInfo = null;
                // sInfo is filled by the site and appears only in the failure reply.
                int ret = site.RemoveDir(cc, arguments, out sInfo);
                string response = null;
                // Any nonzero result counts as failure, and the method still returns 0 in that
                // case; only an exception gives -1.
                if (ret != 0)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing, false);
                    response = response + " " + sInfo;
                }
                else
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R250_RequestedFileActionOkay_Completed);
                }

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
