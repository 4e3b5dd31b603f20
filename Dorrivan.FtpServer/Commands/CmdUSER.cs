using System;
using System.Collections.Generic;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// The argument field is a Telnet string identifying the user. 
    /// The user identification is that which is required by the server for access to its file system. 
    /// This command will normally be the first command transmitted by the user after the control connections are made.
    /// </summary>
    public class CmdUSER : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdUSER() : base(Common.E_FtpCommand.USER)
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

                _userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(EUserInfoTyp.Info, string.Format("USER: '{0}' try to login", arguments));

                Account account = site.ExistUser(arguments);

                string response = null;
                if (account != null && account.UserName != null)
                {
                    if (site.GetConnectedAccountByUserName(account.UserName) != null)
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R530_NotLoggedIn, false);
                        response += " user already connected";
                    }
                    else if (account.Aktiv)
                    {
                        account.ResetRuntimeMemberValues(true);
                        cc.RefUserAccount = account;
                        response = Common.CreateResponse(Common.E_ReplyCodes.R331_UserNameOkay_NeedPassword);
                    }
                    else
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R530_NotLoggedIn, false);
                        response += " user account not activated";
                    }
                }
                else
                {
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
