/*
 * Second half of a rename. The old name handed over by RNFR through OldFileName and the new name
 * in the argument are passed to site.FtpProcessRenameFile. The reply is 250 on success, 550 with
 * the site's info text on failure, or 500 when either name is missing.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdRNTO : BaseCommand
    {
        /// <summary>
        /// Holds the name from RNFR until the next Process call, which always clears it.
        /// </summary>
        private string _oldFileName = null;

        public CmdRNTO() : base(Common.E_FtpCommand.RNTO)
        {
        }

        /// <summary>
        /// Msut be set before call process(...)
        /// </summary>
        public string OldFileName { get => _oldFileName; set => _oldFileName = value; }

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
                string sInfo = null;

                if (string.IsNullOrEmpty(_oldFileName) || string.IsNullOrEmpty(arguments))
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R500_SyntaxError_CommandUnrecognized);
                }
                else
                {
                    if (site.FtpProcessRenameFile(cc, _oldFileName, arguments, out sInfo) != 0)
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing) + " [" + sInfo + "]";
                    }
                    else
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R250_RequestedFileActionOkay_Completed);
                    }
                }

                cc.SendResponse(response);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
            finally
            {
                // Clearing in finally means each RNTO consumes the pending name: RNFR a.txt
                // followed by RNTO b.txt renames once, and a second RNTO c.txt gets 500.
                _oldFileName = null;
            }
        }
    }
}
