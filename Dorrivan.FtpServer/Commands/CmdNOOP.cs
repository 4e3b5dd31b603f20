using System;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// This command does not affect any parameters or previously entered commands. 
    /// It specifies no action other than that the server send an OK reply.
    /// </summary>
    public class CmdNOOP : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdNOOP() : base(Common.E_FtpCommand.NOOP)
        {
        }

        /// <summary>
        /// Process
        /// </summary>
        /// <returns></returns>
        public override int Process(FtpSite site, ClientConnection cc, string arguments, Action<string> onFailed)
        {
            try
            {
                base.Process(site, cc, arguments);

                string response = Common.CreateResponse(Common.E_ReplyCodes.R200_CommandOkay);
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
