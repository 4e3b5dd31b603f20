/*
 * Handles an append upload: the client is told with 150 that a data connection is coming, the
 * channel is opened through OpenDataChannel, and the received bytes are appended to a file under
 * the account's base directory. The target path is built from BaseDirectory, CurrentSubPath and
 * the argument. Only a path that resolves strictly inside the base directory reaches AppendData;
 * any other path is answered with 550. AppendData picks the final reply from the results of
 * TryToOpenForAppend and AppendToFile and sets the user logging pair.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// APPE appends the data received on the data connection to a file in the current directory.
    /// </summary>
    public class CmdAPPE : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdAPPE() : base(Common.E_FtpCommand.APPE)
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
            base.Process(site, clientConnection, arguments);

            try
            {
                string response = Common.CreateResponse(Common.E_ReplyCodes.R150_FileStatusOkay_AboutToOpenDataConnection);
                clientConnection.SendResponse(response);

                // The optional VerzoegerungAPPE_VorOpenDataChannel pause runs after the 150 reply
                // and before the channel is opened; when it is null, no pause is made.
                if (clientConnection.VerzoegerungAPPE_VorOpenDataChannel != null)
                {
                    Thread.Sleep(clientConnection.VerzoegerungAPPE_VorOpenDataChannel.Value);
                }

                int rc = this.OpenDataChannel(site, clientConnection, LoggingService);
                LoggingService?.InfoFormat(GetType(), string.Format("{0}: {1} nach OpenDataChannel(): returned {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, clientConnection.KontextInfo, rc));

                // On a data channel failure, the nonzero code from OpenDataChannel is passed back
                // after a 425 reply, whereas a path or write failure still returns 0.
                if (rc != 0)
                {
                    response = Common.CreateResponse(Common.E_ReplyCodes.R425_CantOpenDataConnection);
                    clientConnection.SendResponse(response);
                    return rc;
                }
                else
                {
                    // The argument is joined with a backslash and not normalised here;
                    // IsInsideBaseDirectory resolves it, so with an empty CurrentSubPath a name
                    // such as ..\other resolves outside the base directory and is answered with
                    // 550.
                    string filePath = clientConnection.RefUserAccount.BaseDirectory + clientConnection.CurrentSubPath + "\\" + arguments;

                    response = IsInsideBaseDirectory(clientConnection.RefUserAccount.BaseDirectory, filePath)
                        ? AppendData(clientConnection, arguments, filePath)
                        : Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);
                    clientConnection.SendResponse(response);
                }

                return 0;
            }
            catch (Exception ex)
            {
                // Any exception is logged, handed to the optional onFailed callback with the
                // method name, and returned as -1 without a further reply.
                LoggingService?.ErrorFormat(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + clientConnection.KontextInfo + " " + ex.Message);

                if (onFailed != null)
                {
                    onFailed(System.Reflection.MethodBase.GetCurrentMethod().Name + ":" + ex.Message);
                }

                return -1;
            }
        }

        /// <summary>
        /// Returns the reply text instead of sending it, so Process sends one final reply. A null
        /// writer gives 550. AppendToFile returning 0 with zero bytes gives 451, and with bytes
        /// gives 226 and an Info message; any other result gives 550 and an Error message.
        /// </summary>
        private string AppendData(ClientConnection clientConnection, string arguments, string path)
        {
            try
            {
                string response;

                using (var bw = clientConnection.TryToOpenForAppend(path))
                {
                    if (bw == null)
                    {
                        response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);
                    }
                    else
                    {
                        int bytesRead = 0;
                        if (clientConnection.AppendToFile(bw, path, ref bytesRead) == 0)
                        {
                            // An empty transfer is answered as aborted and leaves the user logging
                            // pair cleared.
                            if (bytesRead == 0)
                            {
                                response = Common.CreateResponse(Common.E_ReplyCodes.R451_RequestedActionAborted_LocalErrorInProcessing);
                            }
                            else
                            {
                                if (clientConnection.VerzoegerungAPPE_VorResponse226 != null)
                                {
                                    Thread.Sleep(clientConnection.VerzoegerungAPPE_VorResponse226.Value);
                                }

                                response = Common.CreateResponse(Common.E_ReplyCodes.R226_ClosingDataConnection);
                                this._userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(EUserInfoTyp.Info, "Data added to file '" + arguments + "'");
                            }
                        }
                        else
                        {
                            response = Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);
                            this._userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(EUserInfoTyp.Error, "Data added to file '" + arguments + "' failed");
                        }

                        bw.BaseStream.Dispose();
                    }
                }

                return response;
            }
            catch (Exception ex)
            {
                // The message and the stack trace are both logged, and the caller still gets a 550
                // reply text rather than an exception.
                LoggingService?.ErrorFormat(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + clientConnection?.KontextInfo + " " + ex.Message);
                LoggingService?.ErrorFormat(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + clientConnection?.KontextInfo + " " + ex.StackTrace);

                return Common.CreateResponse(Common.E_ReplyCodes.R550_RequestedActionNotTaken_LocalErrorInProcessing);

            }
        }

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
