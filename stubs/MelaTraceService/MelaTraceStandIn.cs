// Stand-in for the MELAtrace Windows service (another product) that the FTP server reaches over WCF:
// hosts part 004's MelaTraceService.ICommunicationService on net.tcp at 127.0.0.1 and records every
// call it receives (operation and argument), printing them when run as a program.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.Threading;
using Dorrivan.Ftp.BridaVan.MelaTraceService;

namespace Stubs.MelaTraceService
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class MelaTraceStandIn : ICommunicationService, IDisposable
    {
        /// <summary>The net.tcp address that a run here gives the server program's MELAtrace client endpoint (see README).</summary>
        public const string DefaultAddress = "net.tcp://127.0.0.1:8733/MELAtraceService/";

        private readonly List<KeyValuePair<string, string>> _calls = new List<KeyValuePair<string, string>>();
        private ServiceHost _host;

        /// <summary>Raised for each received call: operation name and argument.</summary>
        public event Action<string, string> CallReceived;

        public Uri Address { get; private set; }

        /// <summary>Received calls in order: operation name and argument.</summary>
        public KeyValuePair<string, string>[] Calls
        {
            get { lock (_calls) { return _calls.ToArray(); } }
        }

        /// <summary>Opens the service on the given net.tcp address (host must be this machine).</summary>
        public static MelaTraceStandIn Start(string address)
        {
            var standIn = new MelaTraceStandIn();
            standIn.Address = new Uri(address);
            standIn._host = new ServiceHost(standIn);
            standIn._host.AddServiceEndpoint(typeof(ICommunicationService), new NetTcpBinding(SecurityMode.None), standIn.Address);
            standIn._host.Open();
            return standIn;
        }

        /// <summary>Waits until a call of the operation has arrived whose argument matches; true when found in time.</summary>
        public bool WaitForCall(string operation, Func<string, bool> argumentMatches, int timeoutMs)
        {
            DateTime end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            lock (_calls)
            {
                while (!_calls.Any(c => c.Key == operation && argumentMatches(c.Value)))
                {
                    int rest = (int)(end - DateTime.UtcNow).TotalMilliseconds;
                    if (rest <= 0)
                    {
                        return false;
                    }
                    Monitor.Wait(_calls, rest);
                }
                return true;
            }
        }

        public void Dispose()
        {
            if (_host == null)
            {
                return;
            }
            try
            {
                _host.Close(TimeSpan.FromSeconds(2));
            }
            catch (Exception)
            {
                _host.Abort();
            }
            _host = null;
        }

        private void Record(string operation, string argument)
        {
            lock (_calls)
            {
                _calls.Add(new KeyValuePair<string, string>(operation, argument));
                Monitor.PulseAll(_calls);
            }
            CallReceived?.Invoke(operation, argument);
        }

        #region ICommunicationService

        public void BeginChargeRelease(string fullPath)
        {
            Record("BeginChargeRelease", fullPath);
        }

        public void ProgramFinished(string fullPath)
        {
            Record("ProgramFinished", fullPath);
        }

        public void MachineLicenseAdded(string serialNumber)
        {
            Record("MachineLicenseAdded", serialNumber);
        }

        public void MachineLicenseRemoved(string serialNumber)
        {
            Record("MachineLicenseRemoved", serialNumber);
        }

        /// <summary>Answers with the version of this stand-in.</summary>
        public void MELAtraceInfo(ref int majorVersion, ref int minorVersion, ref int buildVersion, ref int revisionVersion, ref string additionalInfos)
        {
            Record("MELAtraceInfo", null);
            Version v = Assembly.GetExecutingAssembly().GetName().Version;
            majorVersion = v.Major;
            minorVersion = v.Minor;
            buildVersion = v.Build;
            revisionVersion = v.Revision;
            additionalInfos = "MELAtrace stand-in";
        }

        /// <summary>Records the request; the stand-in knows no commands and answers -1.</summary>
        public int Common(string inXmlData, ref string outXmlData)
        {
            Record("Common", inXmlData);
            return -1;
        }

        #endregion

        /// <summary>
        /// Runs the stand-in until Enter is pressed: Stubs.MelaTraceService.exe [net.tcp address]
        /// </summary>
        public static int Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : DefaultAddress;
            using (MelaTraceStandIn standIn = Start(address))
            {
                standIn.CallReceived += (op, arg) => Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + op + "(" + arg + ")");
                Console.WriteLine("MELAtrace stand-in listening on " + standIn.Address + " - press Enter to stop");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
