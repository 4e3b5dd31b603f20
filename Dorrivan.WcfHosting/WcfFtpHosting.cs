/*
 * Hosts one WCF service instance in a static ServiceHost that exposes IServerServiceContract over
 * net.tcp at the given address. StartService builds and opens the host once and returns that same
 * host on later calls, until StopService closes it and clears the field, so a new address needs a
 * Stop before the next Start. With forGenerateProxy it also adds an HTTP base address and HTTP GET
 * metadata, so that a proxy can be generated. Host lifecycle events are only logged. Failures are
 * logged and reported through null or negative return values.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.Reflection;
using Dorrivan.FtpServer;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.WcfHosting.Clients;

namespace Dorrivan.WcfHosting
{
    /// <summary>
    /// Create and start the service
    /// </summary>
    public class WcfFtpHosting
    {
        /// <summary>
        /// Shared by all callers; null means that no host is held, and both StartService and
        /// StopService rely on that.
        /// </summary>
        private static ServiceHost _serviceHost;
        /// <summary>
        /// Set from the first non-null logger passed to StartService and never replaced afterwards.
        /// </summary>
        private static ILoggingServiceCommon _loggingService = null;

        /// <summary>
        /// Starts the WCF service.
        /// </summary>
        /// <returns>the opened service host
        /// null - error check logging for details</returns>
        public static ServiceHost StartService(ILoggingServiceCommon logging, object singeltonInstance, string ipAddrHostFtpServer, Boolean forGenerateProxy)
        {
            try
            {
                if (null == _loggingService)
                    _loggingService = logging;

                // An already built host is returned as it is, so the arguments of a repeated call
                // are ignored, including a different address or a different forGenerateProxy.
                if (null != _serviceHost)
                    return _serviceHost;

                //-----------------------------------------
                // Step 1 Create a ServiceHost instance
                if (forGenerateProxy)
                {
                    // ipAddrHostFtpServer is placed after the scheme in both URIs, so it must hold
                    // only a host with an optional port and no scheme of its own.
                    Uri httpRootAddress = new Uri("http://" + ipAddrHostFtpServer + "/WcfHostFtpServer");
                    // Passing an object instance makes WCF serve every call with that one
                    // instance, and WCF accepts this only when the service type is marked for
                    // single instance mode.
                    _serviceHost = new ServiceHost(singeltonInstance, httpRootAddress);
                }
                else
                    _serviceHost = new ServiceHost(singeltonInstance); 


                // Step 2 Add a service endpoint - NetTcpBinding auch für Crosslanguage
                //****************
                //*****   IMPORTANT: WCF Namespace and class name must match with Proxy exactly 
                //              must also be read as non remote configured capable Server!!!!
                //****************
                NetTcpBinding nettcpbind = new NetTcpBinding(SecurityMode.Transport, true);
                // The second argument of the binding constructor turns on reliable sessions;
                // net.tcp supports the sessions and duplex callbacks that the contract requires.
                // The endpoint address is absolute, so the endpoint does not depend on the HTTP
                // base address.
                _serviceHost.AddServiceEndpoint(typeof(IServerServiceContract), nettcpbind, "net.tcp://" + ipAddrHostFtpServer + "/IServerServiceContract");

                // The handlers are attached before Open, so state changes that happen while the
                // host opens are logged as well.
                _serviceHost.Faulted += new EventHandler(_serviceHost_Faulted);
                _serviceHost.Closed += new EventHandler(_serviceHost_Closed);
                _serviceHost.Closing += new EventHandler(_serviceHost_Closing);
                _serviceHost.UnknownMessageReceived += new EventHandler<UnknownMessageReceivedEventArgs>(_serviceHost_UnknownMessageReceived);

                if (forGenerateProxy)
                {
                    //für proxy Generation
                    ServiceMetadataBehavior metadataBehavior = new ServiceMetadataBehavior();
                    //set HTTP-GET for SvcUtil.exe proxy
                    metadataBehavior.HttpGetEnabled = true;
                    // HttpGetEnabled without an HttpGetUrl publishes metadata at the HTTP base
                    // address, which is why that address is set only in this branch.
                    _serviceHost.Description.Behaviors.Add(metadataBehavior);
                }
               
                _serviceHost.Open();
                return _serviceHost;


            }
            catch (Exception e)
            {
                if(null != _loggingService)
                    _loggingService.Error(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                // Abort tears down the half-built host without waiting, and clearing the field
                // lets a later call start again from scratch.
                _serviceHost?.Abort();
                _serviceHost = null;
                return null;

            }
        }

        /// <summary>
        /// All four handlers only log their own method name at Info level, including Faulted; none
        /// of them recovers or clears the static host.
        /// </summary>
        static void _serviceHost_UnknownMessageReceived(object sender, UnknownMessageReceivedEventArgs e)
        {
            if (null != _loggingService)
                _loggingService.Info(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " called");
        }


        static void _serviceHost_Closing(object sender, EventArgs e)
        {
            if(null != _loggingService)
                _loggingService.Info(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " called");
        }
             

        static void _serviceHost_Closed(object sender, EventArgs e)
        {
            if (null != _loggingService)
                _loggingService.Info(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " called");
        }

        static void _serviceHost_Faulted(object sender, EventArgs e)
        {
            if(null != _loggingService)
                _loggingService.Info(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " called");
        }


        /// <summary>
        /// Stops the WCF service
        /// </summary>
        /// <returns>0 - erfolg, 1 - schnittstelle nicht geöffnet -1 - fehler</returns>
        public static int StopService()
        {
            try
            {
                // Codes: 1 when nothing was started, 0 after closing, and -1 when Close throws; in
                // that case the field is not cleared, and a later StartService returns the same
                // host.
                if (null == _serviceHost)
                    return 1;

                // A host that WCF has already closed is not closed again, but it is still dropped.
                if (null != _serviceHost && CommunicationState.Closed !=_serviceHost.State)
                    _serviceHost.Close();

                _serviceHost = null;
                return 0;
            }
            catch (Exception e)
            {
                if(null != _loggingService)
                    _loggingService.Error(typeof(WcfFtpHosting), MethodBase.GetCurrentMethod().Name + " " + e.Message);
                return -1;
            }

        }

    }

    /// <summary>
    /// Interface der WCF Schnittstelle
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IClientServiceContract) , SessionMode = SessionMode.Required)]
    /*
    *******************************
    *
    *       IMPORTANT MUST EQUAL TO PROXY EXPORT! NAMESPACE USAGE MANDATORY ! all name types and identication must match 
    *******
    */
    public interface IServerServiceContract
    {

        /// <summary>
        /// "Session" öffnen siehe http://msdn.microsoft.com/en-us/library/ms731193.aspx
        /// </summary>
        /// <returns></returns>
        [OperationContract(IsInitiating = true)]
        int RegisterClient(string nameAndMacAddr);

        [OperationContract]
        bool IsVerfuegbar();

        /// <summary>
        /// "Session" schliessen siehe http://msdn.microsoft.com/en-us/library/ms731193.aspx
        /// </summary>
        /// <returns></returns>
        [OperationContract]
        int UnRegisterClient(string nameAndMacAddr);

        [OperationContract]
        int AddFtpSite(FtpSite siteClient);

        [OperationContract]
        int UpdateFtpSite(FtpSite siteClient);

        /// <summary>
        /// A ref parameter in an operation contract travels both ways: the client's value is sent
        /// with the request, and the service's value comes back in the reply.
        /// </summary>
        [OperationContract]
        int GetServerCfg(ref Server s);

        [OperationContract]
        int StartStopFtpSite(string ipAddr, int port, Boolean bStart);

        [OperationContract]
        int UpdateGlobalServerConfiguration(Server s);

        [OperationContract]
        string[] GetCurrentTraces(long maxMsgBufferSize);

        [OperationContract]
        int UpdateUserAccount(FtpSite newSite, Account a);

        [OperationContract]
        int GetDirInfos(string path, ref KeyValuePair<string, int?>[] dInfos);

        [OperationContract]
        Boolean IsUserConnected(int siteId, int accountId);

        [OperationContract]
        Boolean IsUserConnectedByIp(int siteId, string ipAddr);

        [OperationContract]
        int DeleteAccount(int siteId, int accountId);

        [OperationContract]
        Nullable<Boolean> AreUsersConnected(int siteId);

        [OperationContract]
        int DeleteFtpSite(int siteId);

        [OperationContract]
        int GetFtpSite(int siteId, ref FtpSite s);

        [OperationContract]
        int GetSysInfo(ref string assVersionSrv);

        [OperationContract]
        int ChangeLoggingMode(Boolean extended);

        [OperationContract]
        Boolean IsExtendedLoggingMode();

        [OperationContract]
        int TriggerIndAccountMonitorInfo(int siteId, int accountId);

        [OperationContract]
        int TriggerIndAccountMonitorInfoByIp(string deviceIpAddr);

        [OperationContract]
        string[] GetVerfuegbareIpAdressen();

        [OperationContract]
        int FinishYourSelf();

        [OperationContract]
        Nullable<Boolean> CanWriteInDirectory(string path);

        [OperationContract]
        KeyValuePair<string, string>[] GetAppSettings();

        [OperationContract]
        int ResetCurrentDevicePrgState(Account acc);

        [OperationContract]
        int RemoveDevice(Account accClient);

        [OperationContract]
        int CreateNewFolder(string baseFolder, string newSubFolder);

        [OperationContract]
        int DeleteFolder(string baseFolder, string subFolderToDelete);

        [OperationContract]
        int RenameFolder(string baseFolder, string oldFolderName, string newFolderName);

        [OperationContract]
        string GetMELAtraceHostname();

        [OperationContract]
        Boolean IsMELAtraceAvailable(string hostname);
    }

}
