namespace Dorrivan.SharedGUI.SRefFtpServer {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    public class ServerServiceContractClient : System.ServiceModel.DuplexClientBase<IServerServiceContract>, IServerServiceContract {
        
        public ServerServiceContractClient(System.ServiceModel.InstanceContext callbackInstance) : 
                base(callbackInstance) {
        }
        
        public ServerServiceContractClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName) : 
                base(callbackInstance, endpointConfigurationName) {
        }
        
        public ServerServiceContractClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, string remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public ServerServiceContractClient(System.ServiceModel.InstanceContext callbackInstance, string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, endpointConfigurationName, remoteAddress) {
        }
        
        public ServerServiceContractClient(System.ServiceModel.InstanceContext callbackInstance, System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(callbackInstance, binding, remoteAddress) {
        }
        
        public int RegisterClient(string nameAndMacAddr) {
            return base.Channel.RegisterClient(nameAndMacAddr);
        }
        
        public bool IsVerfuegbar() {
            return base.Channel.IsVerfuegbar();
        }
        
        public int UnRegisterClient(string nameAndMacAddr) {
            return base.Channel.UnRegisterClient(nameAndMacAddr);
        }
        
        public int AddFtpSite(Dorrivan.FtpServer.FtpSite siteClient) {
            return base.Channel.AddFtpSite(siteClient);
        }
        
        public int UpdateFtpSite(Dorrivan.FtpServer.FtpSite siteClient) {
            return base.Channel.UpdateFtpSite(siteClient);
        }
        
        public int GetServerCfg(ref Dorrivan.FtpServer.Server s) {
            return base.Channel.GetServerCfg(ref s);
        }
        
        public int StartStopFtpSite(string ipAddr, int port, bool bStart) {
            return base.Channel.StartStopFtpSite(ipAddr, port, bStart);
        }
        
        public int UpdateGlobalServerConfiguration(Dorrivan.FtpServer.Server s) {
            return base.Channel.UpdateGlobalServerConfiguration(s);
        }
        
        public string[] GetCurrentTraces(long maxMsgBufferSize) {
            return base.Channel.GetCurrentTraces(maxMsgBufferSize);
        }
        
        public int UpdateUserAccount(Dorrivan.FtpServer.FtpSite newSite, Dorrivan.FtpServer.Account a) {
            return base.Channel.UpdateUserAccount(newSite, a);
        }
        
        public int GetDirInfos(string path, ref System.Collections.Generic.KeyValuePair<string, System.Nullable<int>>[] dInfos) {
            return base.Channel.GetDirInfos(path, ref dInfos);
        }
        
        public bool IsUserConnected(int siteId, int accountId) {
            return base.Channel.IsUserConnected(siteId, accountId);
        }
        
        public bool IsUserConnectedByIp(int siteId, string ipAddr) {
            return base.Channel.IsUserConnectedByIp(siteId, ipAddr);
        }
        
        public int DeleteAccount(int siteId, int accountId) {
            return base.Channel.DeleteAccount(siteId, accountId);
        }
        
        public System.Nullable<bool> AreUsersConnected(int siteId) {
            return base.Channel.AreUsersConnected(siteId);
        }
        
        public int DeleteFtpSite(int siteId) {
            return base.Channel.DeleteFtpSite(siteId);
        }
        
        public int GetFtpSite(int siteId, ref Dorrivan.FtpServer.FtpSite s) {
            return base.Channel.GetFtpSite(siteId, ref s);
        }
        
        public int GetSysInfo(ref string assVersionSrv) {
            return base.Channel.GetSysInfo(ref assVersionSrv);
        }
        
        public int ChangeLoggingMode(bool extended) {
            return base.Channel.ChangeLoggingMode(extended);
        }
        
        public bool IsExtendedLoggingMode() {
            return base.Channel.IsExtendedLoggingMode();
        }
        
        public int TriggerIndAccountMonitorInfo(int siteId, int accountId) {
            return base.Channel.TriggerIndAccountMonitorInfo(siteId, accountId);
        }
        
        public int TriggerIndAccountMonitorInfoByIp(string deviceIpAddr) {
            return base.Channel.TriggerIndAccountMonitorInfoByIp(deviceIpAddr);
        }
        
        public string[] GetVerfuegbareIpAdressen() {
            return base.Channel.GetVerfuegbareIpAdressen();
        }
        
        public int FinishYourSelf() {
            return base.Channel.FinishYourSelf();
        }
        
        public System.Nullable<bool> CanWriteInDirectory(string path) {
            return base.Channel.CanWriteInDirectory(path);
        }
        
        public System.Collections.Generic.KeyValuePair<string, string>[] GetAppSettings() {
            return base.Channel.GetAppSettings();
        }
        
        public int ResetCurrentDevicePrgState(Dorrivan.FtpServer.Account acc) {
            return base.Channel.ResetCurrentDevicePrgState(acc);
        }
        
        public int RemoveDevice(Dorrivan.FtpServer.Account accClient) {
            return base.Channel.RemoveDevice(accClient);
        }
        
        public int CreateNewFolder(string baseFolder, string newSubFolder) {
            return base.Channel.CreateNewFolder(baseFolder, newSubFolder);
        }
        
        public int DeleteFolder(string baseFolder, string subFolderToDelete) {
            return base.Channel.DeleteFolder(baseFolder, subFolderToDelete);
        }
        
        public int RenameFolder(string baseFolder, string oldFolderName, string newFolderName) {
            return base.Channel.RenameFolder(baseFolder, oldFolderName, newFolderName);
        }
        
        public string GetMELAtraceHostname() {
            return base.Channel.GetMELAtraceHostname();
        }
        
        public bool IsMELAtraceAvailable(string hostname) {
            return base.Channel.IsMELAtraceAvailable(hostname);
        }
    }
}
