/*
 * Stores an upload from the data connection as a file under the account's base directory. 150 is
 * sent, the data channel is opened and checked, the path is built from BaseDirectory,
 * CurrentSubPath and the argument, and SaveFile writes the received bytes. The final reply is 226
 * when bytes arrived, 451 for an empty transfer, and 550 for a failed save or a path outside the
 * base directory. The user logging pair is set in the 226 and 550 cases.
 */
using System;
using System.IO;

namespace Dorrivan.FtpServer.Commands
{
	public class CmdSTOR : BaseCommand
	{
		/// <summary>
		/// C-Tor
		/// </summary>
		public CmdSTOR() : base(Common.E_FtpCommand.STOR)
		{
		}

		/// <summary>
		/// Process
		/// </summary>
		/// <param name="site"></param>
		/// <param name="clientConnection"></param>
		/// <param name="arguments"></param>
		/// <param name="onFailed"></param>
		/// <returns></returns>
		public override int Process(FtpSite site, ClientConnection clientConnection, string arguments, Action<string> onFailed)
		{
			try
			{
                base.Process(site, clientConnection, arguments);

                string response = Common.CreateResponse(Common.E_ReplyCodes.R150_FileStatusOkay_AboutToOpenDataConnection);
				clientConnection.SendResponse(response);

                int rc = this.OpenDataChannel(site, clientConnection);
				if(rc != 0)
				{					
					response = Common.CreateResponse(Common.E_ReplyCodes.R425_CantOpenDataConnection);
					clientConnection.SendResponse(response);
					return rc;
				}

                if (!clientConnection.IsDataConnectionAlreadyOpen())
				{
					response = Common.CreateResponse(Common.E_ReplyCodes.R426_ConnectionClosed_TransferAborted);
					clientConnection.SendResponse(response);
					return 1;
				}

                int bytesRead =0;
                string filePath = clientConnection.RefUserAccount.BaseDirectory + clientConnection.CurrentSubPath + "\\" + arguments;
                // Slashes in the argument are kept and the containment check alone decides; an
                // outside path becomes -1 without calling SaveFile.
                rc = IsInsideBaseDirectory(clientConnection.RefUserAccount.BaseDirectory, filePath)
                    ? clientConnection.SaveFile(filePath, ref bytesRead)
                    : -1;

				if(rc == 0)
				{
					// A save that succeeds with zero bytes gets 451 and leaves the logging pair
					// cleared.
					if (bytesRead == 0)
					{
						response = Common.CreateResponse(Common.E_ReplyCodes.R451_RequestedActionAborted_LocalErrorInProcessing);
					}
					else
					{ 
						response = Common.CreateResponse(Common.E_ReplyCodes.R226_ClosingDataConnection);
						this._userLoggingInfo = new System.Collections.Generic.KeyValuePair<Server.EUserInfoTyp?, string>(Server.EUserInfoTyp.Info, "File '" + arguments + "' created");
					}
				}
				else
				{
                    response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);
					this._userLoggingInfo = new System.Collections.Generic.KeyValuePair<Server.EUserInfoTyp?, string>(Server.EUserInfoTyp.Error, "cannot create File '" + arguments + "'");
				}
				
				clientConnection.SendResponse(response);
				return 0;
			}
			catch(Exception ex)
			{
				// Exceptions are reported only through the optional onFailed callback; no reply is
				// sent and nothing is logged here.
				if(onFailed != null)
				{
					onFailed(System.Reflection.MethodBase.GetCurrentMethod().Name + ":" + ex.Message);
				}
				return -1;
			}
		}

		/// <summary>
		/// The resolved path must start, ignoring case, with the resolved base plus a separator and
		/// be longer than it; resolution errors give false.
		/// </summary>
		private static bool IsInsideBaseDirectory(string baseDirectory, string filePath)
		{
			try
			{
				string basePath = Path.GetFullPath(baseDirectory + "\\");
				if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
				{
					basePath += Path.DirectorySeparatorChar;
				}
				string fullPath = Path.GetFullPath(filePath);
				return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase) && fullPath.Length > basePath.Length;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
