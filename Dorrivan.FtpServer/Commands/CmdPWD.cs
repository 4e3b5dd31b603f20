/*
 * Reports the current directory. An empty CurrentSubPath is shown as "/", and any other sub path
 * has its backslashes turned into forward slashes; both replies add the base directory in
 * parentheses.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
	/// <summary>
	/// PWD causes the name of the current working directory to be returned in 
    /// the reply.
	/// </summary>
	public class CmdPWD : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>
		public CmdPWD() : base(Common.E_FtpCommand.PWD)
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
            // base.Process runs outside the try, so it clears the logging pair even when cc is
            // null.
            base.Process(site, cc, arguments);

            string response = null;
			try
			{
				// A null connection returns -2, and because the finally block checks cc, nothing
				// is sent.
				if(cc == null)
				{
					return -2;
				}

                if(cc.RefUserAccount == null)
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing, true);
					response = response + " [no referenced User-Account]";
				}
				else
				{
                    if (string.IsNullOrEmpty(cc.CurrentSubPath))
					{
						response = "257 \"/\" aktuelles Verzeichnis ist das Basis-Verzeichnis (" + cc.RefUserAccount.BaseDirectory + ")";
					}
					else
					{
                        string ftpDir = cc.CurrentSubPath;
						if(!string.IsNullOrEmpty(ftpDir))
						{
							ftpDir = ftpDir.Replace("\\", "/");
						}
						else
						{
							ftpDir = "/";
						}

						response = "257 \"" + ftpDir + "\" ist das aktuelle (Unter-)Verzeichnis. (Basis-Verzeichnis: " + cc.RefUserAccount.BaseDirectory + ")";
					}
				}

				return 0;
			}
			catch(Exception)
			{
				return -1;
			}
			finally
			{
				// The reply is sent from finally, so every path with a connection answers exactly
				// once. If response is still empty, for instance after an exception, 550 is sent
				// instead.
				if(cc != null)
				{
					if(String.IsNullOrEmpty(response))
					{
						response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing, true);
					}
					cc.SendResponse(response);
				}
			}
		}
	}
}
