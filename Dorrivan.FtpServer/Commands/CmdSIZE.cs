/*
 * Answers SIZE with 213 followed by the byte count that site.GetFileSize reports, or with 450 when
 * the site returns nonzero.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdSIZE : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdSIZE() : base(Common.E_FtpCommand.SIZE)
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

                long fsize = -1;
                string response;

                // fsize starts at -1 but is an out argument, so the site's value is what gets
                // sent; the number is appended after a space.
                if (site.GetFileSize(cc, arguments, out fsize) == 0)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R213_FileStatus, false);
                    response += " " + fsize.ToString();
                }
                else
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R450_RequestedFileActionNotTaken);
                }

                cc.SendResponse(response);
                // The status is 0 for both replies; only exceptions give -1.
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
