/*
 * Declares the callback contract the server uses to push notifications to connected GUI clients:
 * changed FTP site, account, server and client-connection data, server start and stop, and general
 * messages with a context, description and level.
 */
using Dorrivan.FtpServer;
using System.ServiceModel;

namespace Dorrivan.WcfHosting.Clients
{
    [ServiceContract()]
    public interface IClientServiceContract
    {
        /// <summary>
        /// One-way, so the server does not wait for the client to handle the call.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void IndUpdateFtpSiteDataChanged(FtpSite site);

        [OperationContract(IsOneWay = true)]
        void IndUpdateAccountDataChanged(Account acc);

        [OperationContract(IsOneWay = true)]
        void IndUpdateServerDataChanged(FtpServer.Server srv);

        [OperationContract(IsOneWay = true)]
        void IndUpdateClientConnectionDataChanged(FtpSite s, ClientConnection cc, bool connect);

        [OperationContract(IsOneWay = true)]
        void IndServerIsFinishing();

        [OperationContract(IsOneWay = true)]
        void IndServerIsRunning();

        [OperationContract(IsOneWay = true)]
        void IndCommonInformation(string context, string description, int level);
    }
}
