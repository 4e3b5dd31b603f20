/*
 * Answers SITE without carrying out any subcommand. An empty argument gets 501 and any other
 * argument gets 202; both return 0, and only an exception gives -1.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// Site Specific
    /// </summary>
    public class CmdSITE : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdSITE() : base(Common.E_FtpCommand.SITE)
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

                if (string.IsNullOrEmpty(arguments))
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R501_SyntaxErrorInParametersOrArguments);
                }
                else
                {
                    // The argument is not inspected beyond being non-empty.
                    response = Common.CreateResponse(Common.E_ReplyCodes.R202_CommanNotImplemented_SuperfluousAtThisSite);
                }

                // An exception here, such as one from a null cc, returns -1 without a reply.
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
