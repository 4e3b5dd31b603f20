/*
 * Completes a login started by USER: the account that USER placed in cc.RefUserAccount is checked
 * against the password argument, and the reply is 230 or 530.
 */
using System;
using System.Collections.Generic;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdPASS : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdPASS() : base(Common.E_FtpCommand.PASS)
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

                Account account = cc.RefUserAccount;
                string response;

                if (account != null)
                {
                    // This is an exact, case-sensitive string comparison; a null argument matches
                    // only a null stored password.
                    if (account.Password == arguments)
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R230_UserLoggedInProceed);
                        // On success, the connection's remote address is copied onto the account.
                        account.RuntimeRemoteIpAddr = cc.RuntimeRemoteIpAddr;

                        _userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(EUserInfoTyp.Info, string.Format("USER: '{0}' logged in", account.UserName));
                    }
                    else
                    {
                        // Clearing the reference on a wrong password means the client has to send
                        // USER again before another PASS can succeed.
                        cc.RefUserAccount = null;
                        response = Common.CreateResponse(Common.E_ReplyCodes.R530_NotLoggedIn);

                        _userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(EUserInfoTyp.Error, string.Format("USER: '{0}' login:  wrong password", account.UserName));
                    }
                }
                else
                {
                    // PASS without an account accepted by USER gets 530 and leaves the user
                    // logging pair cleared.
                    response = Common.CreateResponse(Common.E_ReplyCodes.R530_NotLoggedIn);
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
