using System;
using System.Net;
using static Dorrivan.FtpServer.Server;

namespace Dorrivan.FtpServer.Commands
{
    /// <summary>
    /// PASV requests the server-DTP to "listen" on a data port (which is not its default data port) 
    /// and to wait for a connection rather than initiate one upon receipt of a transfer command.
    /// </summary>
    public class CmdPASV : BaseCommand
    {
        /// <summary>
        /// C-Tor
        /// </summary>
        public CmdPASV() : base(Common.E_FtpCommand.PASV)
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

                if (cc.FtpMode == null || cc.FtpMode != EFtpMode.Passiv)
                { cc.FtpMode = EFtpMode.Passiv; }

                IPEndPoint endPoint = (IPEndPoint)cc.PassivListener.LocalEndpoint;
                byte[] ipBytes = endPoint.Address.GetAddressBytes();
                byte[] portBytes = BitConverter.GetBytes((short)endPoint.Port);

                if (BitConverter.IsLittleEndian)
                    Array.Reverse(portBytes);

                string response = string.Format(@"{0} Entering Passive Mode ({1},{2},{3},{4},{5},{6})", (int)Common.E_ReplyCodes.R227_EnteringPassiveMode_h1_h2_h3_h4_p1_p2, ipBytes[0], ipBytes[1], ipBytes[2], ipBytes[3], portBytes[0], portBytes[1]);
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
