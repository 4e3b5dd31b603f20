/*
 * Switches the connection to Aktiv mode and stores the data port taken from the last two fields of
 * the h1,h2,h3,h4,p1,p2 argument. The host fields are not read, because OpenDataChannel connects
 * back to the control peer's address.
 */
using System;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// PORT establishes an explicit, non-default data port for subsequent data connections.
    /// </summary>
    public class CmdPORT : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdPORT() : base(Common.E_FtpCommand.PORT)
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

                string response;

                try
                {
                    string[] pn = arguments.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // The mode is set before the port is parsed, so a parse failure below still
                    // leaves FtpMode at Aktiv with the previous DataPortModeAktiv.
                    if (cc.FtpMode == null || cc.FtpMode != EFtpMode.Aktiv)
                    { cc.FtpMode = EFtpMode.Aktiv; }

                    // Port is p1 * 256 + p2; for example, fields 7 and 138 give 7 * 256 + 138 =
                    // 1930. Fewer than six fields, a null argument or a non-number lands in the
                    // catch and gets 500 with -2.
                    cc.DataPortModeAktiv = Convert.ToInt32(pn[4]) * 256 + Convert.ToInt32(pn[5]);
                }
                catch (Exception)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R500_SyntaxError_CommandUnrecognized);
                    cc.SendResponse(response);
                    return -2;
                }

                response = Common.CreateResponse(Common.E_ReplyCodes.R200_CommandOkay);
                response = response + " (data-port: " + cc.DataPortModeAktiv.ToString() + ")";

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
