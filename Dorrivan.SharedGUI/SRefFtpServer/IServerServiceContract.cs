namespace Dorrivan.SharedGUI.SRefFtpServer {
    using System.ServiceModel;
    using Dorrivan.FtpServer;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="SRefFtpServer.IServerServiceContract", CallbackContract=typeof(IServerServiceContractCallback), SessionMode=System.ServiceModel.SessionMode.Required)]
    public interface IServerServiceContract {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/RegisterClient", ReplyAction="http://tempuri.org/IServerServiceContract/RegisterClientResponse")]
        int RegisterClient(string nameAndMacAddr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/IsVerfuegbar", ReplyAction="http://tempuri.org/IServerServiceContract/IsVerfuegbarResponse")]
        bool IsVerfuegbar();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/UnRegisterClient", ReplyAction="http://tempuri.org/IServerServiceContract/UnRegisterClientResponse")]
        int UnRegisterClient(string nameAndMacAddr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/AddFtpSite", ReplyAction="http://tempuri.org/IServerServiceContract/AddFtpSiteResponse")]
        int AddFtpSite(Dorrivan.FtpServer.FtpSite siteClient);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/UpdateFtpSite", ReplyAction="http://tempuri.org/IServerServiceContract/UpdateFtpSiteResponse")]
        int UpdateFtpSite(Dorrivan.FtpServer.FtpSite siteClient);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetServerCfg", ReplyAction="http://tempuri.org/IServerServiceContract/GetServerCfgResponse")]
        int GetServerCfg(ref Dorrivan.FtpServer.Server s);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/StartStopFtpSite", ReplyAction="http://tempuri.org/IServerServiceContract/StartStopFtpSiteResponse")]
        int StartStopFtpSite(string ipAddr, int port, bool bStart);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/UpdateGlobalServerConfiguration", ReplyAction="http://tempuri.org/IServerServiceContract/UpdateGlobalServerConfigurationRespo" +
            "nse")]
        int UpdateGlobalServerConfiguration(Dorrivan.FtpServer.Server s);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetCurrentTraces", ReplyAction="http://tempuri.org/IServerServiceContract/GetCurrentTracesResponse")]
        string[] GetCurrentTraces(long maxMsgBufferSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/UpdateUserAccount", ReplyAction="http://tempuri.org/IServerServiceContract/UpdateUserAccountResponse")]
        int UpdateUserAccount(Dorrivan.FtpServer.FtpSite newSite, Dorrivan.FtpServer.Account a);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetDirInfos", ReplyAction="http://tempuri.org/IServerServiceContract/GetDirInfosResponse")]
        int GetDirInfos(string path, ref System.Collections.Generic.KeyValuePair<string, int?>[] dInfos);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/IsUserConnected", ReplyAction="http://tempuri.org/IServerServiceContract/IsUserConnectedResponse")]
        bool IsUserConnected(int siteId, int accountId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/IsUserConnectedByIp", ReplyAction="http://tempuri.org/IServerServiceContract/IsUserConnectedByIpResponse")]
        bool IsUserConnectedByIp(int siteId, string ipAddr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/DeleteAccount", ReplyAction="http://tempuri.org/IServerServiceContract/DeleteAccountResponse")]
        int DeleteAccount(int siteId, int accountId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/AreUsersConnected", ReplyAction="http://tempuri.org/IServerServiceContract/AreUsersConnectedResponse")]
        bool? AreUsersConnected(int siteId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/DeleteFtpSite", ReplyAction="http://tempuri.org/IServerServiceContract/DeleteFtpSiteResponse")]
        int DeleteFtpSite(int siteId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetFtpSite", ReplyAction="http://tempuri.org/IServerServiceContract/GetFtpSiteResponse")]
        int GetFtpSite(int siteId, ref Dorrivan.FtpServer.FtpSite s);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetSysInfo", ReplyAction="http://tempuri.org/IServerServiceContract/GetSysInfoResponse")]
        int GetSysInfo(ref string assVersionSrv);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/ChangeLoggingMode", ReplyAction="http://tempuri.org/IServerServiceContract/ChangeLoggingModeResponse")]
        int ChangeLoggingMode(bool extended);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/IsExtendedLoggingMode", ReplyAction="http://tempuri.org/IServerServiceContract/IsExtendedLoggingModeResponse")]
        bool IsExtendedLoggingMode();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/TriggerIndAccountMonitorInfo", ReplyAction="http://tempuri.org/IServerServiceContract/TriggerIndAccountMonitorInfoResponse")]
        int TriggerIndAccountMonitorInfo(int siteId, int accountId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/TriggerIndAccountMonitorInfoByIp", ReplyAction="http://tempuri.org/IServerServiceContract/TriggerIndAccountMonitorInfoByIpRespons" +
            "e")]
        int TriggerIndAccountMonitorInfoByIp(string deviceIpAddr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetVerfuegbareIpAdressen", ReplyAction="http://tempuri.org/IServerServiceContract/GetVerfuegbareIpAdressenResponse")]
        string[] GetVerfuegbareIpAdressen();

        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/FinishYourSelf", ReplyAction="http://tempuri.org/IServerServiceContract/FinishYourSelfResponse")]
        int FinishYourSelf();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/CanWriteInDirectory", ReplyAction="http://tempuri.org/IServerServiceContract/CanWriteInDirectoryResponse")]
        bool? CanWriteInDirectory(string path);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetAppSettings", ReplyAction="http://tempuri.org/IServerServiceContract/GetAppSettingsResponse")]
        System.Collections.Generic.KeyValuePair<string, string>[] GetAppSettings();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/ResetCurrentDevicePrgState", ReplyAction="http://tempuri.org/IServerServiceContract/ResetCurrentDevicePrgStateResponse")]
        int ResetCurrentDevicePrgState(Dorrivan.FtpServer.Account acc);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/RemoveDevice", ReplyAction="http://tempuri.org/IServerServiceContract/RemoveDeviceResponse")]
        int RemoveDevice(Dorrivan.FtpServer.Account accClient);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/CreateNewFolder", ReplyAction="http://tempuri.org/IServerServiceContract/CreateNewFolderResponse")]
        int CreateNewFolder(string baseFolder, string newSubFolder);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/DeleteFolder", ReplyAction="http://tempuri.org/IServerServiceContract/DeleteFolderResponse")]
        int DeleteFolder(string baseFolder, string subFolderToDelete);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/RenameFolder", ReplyAction="http://tempuri.org/IServerServiceContract/RenameFolderResponse")]
        int RenameFolder(string baseFolder, string oldFolderName, string newFolderName);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/GetMELAtraceHostname", ReplyAction="http://tempuri.org/IServerServiceContract/GetMELAtraceHostnameResponse")]
        string GetMELAtraceHostname();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/IServerServiceContract/IsMELAtraceAvailable", ReplyAction="http://tempuri.org/IServerServiceContract/IsMELAtraceAvailableResponse")]
        bool IsMELAtraceAvailable(string hostname);
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public interface IServerServiceContractCallback {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndUpdateFtpSiteDataChanged")]
        void IndUpdateFtpSiteDataChanged(Dorrivan.FtpServer.FtpSite site);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndUpdateAccountDataChanged")]
        void IndUpdateAccountDataChanged(Dorrivan.FtpServer.Account acc);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndUpdateServerDataChanged")]
        void IndUpdateServerDataChanged(Dorrivan.FtpServer.Server srv);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndUpdateClientConnectionDataChanged")]
        void IndUpdateClientConnectionDataChanged(Dorrivan.FtpServer.FtpSite s, Dorrivan.FtpServer.ClientConnection cc, bool connect);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndServerIsFinishing")]
        void IndServerIsFinishing();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndServerIsRunning")]
        void IndServerIsRunning();
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay = true, Action="http://tempuri.org/IServerServiceContract/IndCommonInformation")]
        void IndCommonInformation(string context, string description, int level);
    }
}
