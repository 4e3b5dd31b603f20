namespace Dorrivan.Ftp.BridaVan.MelaTraceService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="MelaTraceService.ICommunicationService")]
    public interface ICommunicationService {
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/ICommunicationService/BeginChargeRelease")]
        void BeginChargeRelease(string fullPath);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/ICommunicationService/ProgramFinished")]
        void ProgramFinished(string fullPath);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/ICommunicationService/MachineLicenseAdded")]
        void MachineLicenseAdded(string serialNumber);
        
        [System.ServiceModel.OperationContractAttribute(IsOneWay=true, Action="http://tempuri.org/ICommunicationService/MachineLicenseRemoved")]
        void MachineLicenseRemoved(string serialNumber);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICommunicationService/MELAtraceInfo", ReplyAction="http://tempuri.org/ICommunicationService/MELAtraceInfoResponse")]
        void MELAtraceInfo(ref int majorVersion, ref int minorVersion, ref int buildVersion, ref int revisionVersion, ref string additionalInfos);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICommunicationService/Common", ReplyAction="http://tempuri.org/ICommunicationService/CommonResponse")]
        int Common(string inXmlData, ref string outXmlData);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public class CommunicationServiceClient : System.ServiceModel.ClientBase<ICommunicationService>, ICommunicationService {
        
        public CommunicationServiceClient() {
        }
        
        public CommunicationServiceClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public CommunicationServiceClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CommunicationServiceClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public CommunicationServiceClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public void BeginChargeRelease(string fullPath) {
            base.Channel.BeginChargeRelease(fullPath);
        }
        
        public void ProgramFinished(string fullPath) {
            base.Channel.ProgramFinished(fullPath);
        }
        
        public void MachineLicenseAdded(string serialNumber) {
            base.Channel.MachineLicenseAdded(serialNumber);
        }
        
        public void MachineLicenseRemoved(string serialNumber) {
            base.Channel.MachineLicenseRemoved(serialNumber);
        }
        
        public void MELAtraceInfo(ref int majorVersion, ref int minorVersion, ref int buildVersion, ref int revisionVersion, ref string additionalInfos) {
            base.Channel.MELAtraceInfo(ref majorVersion, ref minorVersion, ref buildVersion, ref revisionVersion, ref additionalInfos);
        }
        
        public int Common(string inXmlData, ref string outXmlData) {
            return base.Channel.Common(inXmlData, ref outXmlData);
        }
    }
}
