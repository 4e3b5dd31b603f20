/*
 * Base type for the FTP command handlers. Each subclass passes its command id to the constructor
 * and overrides Process, which takes the site, the client connection and the raw argument text and
 * returns an int status. Subclasses call base.Process first, which resets the per-call user
 * logging pair to (null, null); a subclass sets the pair only when it has something to report, and
 * callers read it back through UserLoggingInfo. OpenDataChannel is the shared step the transfer
 * commands run before moving data. It picks passive or active setup from the connection's FtpMode,
 * and in Aktiv mode it connects back to the control peer's IP on the port that PORT stored.
 */
using System;
using System.Collections.Generic;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    public abstract class BaseCommand
    {
        private readonly Common.E_FtpCommand _id;
        /// <summary>
        /// KeyValuePair.Key= User-LoggingType, KeyValuePair.Val= User-Message
        /// </summary>
        protected KeyValuePair<EUserInfoTyp?, string> _userLoggingInfo;

        /// <summary>
        /// K-Tor
        /// </summary>
        protected BaseCommand(Common.E_FtpCommand id)
        {
            this._id = id;
        }

        /// <summary>
        /// FTP-Command identifier
        /// </summary>
        public Common.E_FtpCommand Id
        {
            get
            {
                return this._id;
            }
        }

        /// <summary>
        /// KeyValuePair.Key= User-LoggingType, KeyValuePair.Val= User-Message
        /// </summary>
        public KeyValuePair<EUserInfoTyp?, string> UserLoggingInfo
        {
            get
            {
                return this._userLoggingInfo;
            }
        }

        public FtpLoggingService LoggingService { get; set; }

        public virtual int Process(FtpSite site, ClientConnection cc, string arguments, Action<string> onFailed = null)
        {
            // Clearing the pair on every call keeps a message left by an earlier command on this
            // same instance from showing up in this call's UserLoggingInfo.
            this._userLoggingInfo = new KeyValuePair<EUserInfoTyp?, string>(null, null);
            return 0;
        }

        /// <summary>
        /// Returns 0 when a data channel is ready. It returns -3 if the passive wait reports
        /// nonzero, -4 if the control socket has no remote endpoint, -5 if no active port was
        /// stored and -6 if the active connect fails. Any exception gives -1, including the null
        /// checks below, which throw into the catch.
        /// </summary>
        protected int OpenDataChannel(FtpSite site, ClientConnection clientConnection, FtpLoggingService loggingService = null)
        {
            try
            {
                if (clientConnection == null)
                {
                    throw new Exception("clientConnection is NULL");
                }

                if (site == null)
                {
                    throw new Exception("site is NULL");
                }

                if (clientConnection.FtpMode == null)
                {
                    throw new Exception("clientConnection.FtpMode is NULL");
                }

                if (clientConnection.FtpMode == EFtpMode.Passiv)
                {
                    if (clientConnection.WaitForDataChannel(5000) != 0)
                    {
                        return -3;
                    }
                }
                else
                {
                    if (clientConnection.ClientCtrlCh == null || clientConnection.ClientCtrlCh.Client == null || clientConnection.ClientCtrlCh.Client.RemoteEndPoint == null)
                    {
                        return -4;
                    }

                    if (clientConnection.DataPortModeAktiv == null)
                    {
                        return -5;
                    }

                    string ipAddr = ((System.Net.IPEndPoint)clientConnection.ClientCtrlCh.Client.RemoteEndPoint).Address.ToString();
                    if (clientConnection.CreateDataConnectionAndConnect(ipAddr, (int)clientConnection.DataPortModeAktiv) < 0)
                    {
                        return -6;
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                LoggingService?.ErrorFormat(GetType(), System.Reflection.MethodBase.GetCurrentMethod().Name + ": " + clientConnection?.KontextInfo + " " + ex.Message);
                return -1;
            }
        }
    }
}
