/*
 * Sets the restart offset for the next transfer from the numeric argument and confirms it with a
 * 350 reply that echoes the argument. For example, REST 1024 stores 1024 and answers 350 Restart
 * at 1024.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// Restart;  FTP-Service
    /// </summary>
    public class CmdREST : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdREST() : base(Common.E_FtpCommand.REST)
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
                long pos = 0;
                try
                {
                    // Convert.ToInt64 returns 0 for a null string, so a missing argument stores
                    // offset 0. Text that is not a number, or that overflows a long, lands in the
                    // inner catch and gets 501; both outcomes return 0.
                    pos = System.Convert.ToInt64(arguments);
                    cc.SetDataTransferRestartPos(pos);
                    response = "350 Restart at " + arguments;
                    cc.SendResponse(response);
                }
                catch (Exception)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R501_SyntaxErrorInParametersOrArguments);
                    cc.SendResponse(response);
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
