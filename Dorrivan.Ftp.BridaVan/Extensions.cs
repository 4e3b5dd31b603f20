/*
 * Passes program-protocol files from FTP client connections to a trace service reached through the
 * generated CommunicationServiceClient, and provides probes for that service and for write access
 * to a directory. When a ClientConnection reports a new RuntimeProgramProtocolPath,
 * HandleProgramProtocol has PrgProtFileAnalyzer parse the file. Only if the parsed log reports
 * both a real program and an end time does SendProgramFinishedToMELAtrace send the path over the
 * configured endpoint. PrgProtFileAnalyzer keeps the parsed log object as state, so Init must run
 * before IsRealProgram or HasEndTime yield anything but null or false. The methods of Extensions
 * catch exceptions and report the outcome as integer codes, booleans or null.
 */
using System.IO;

namespace Dorrivan.Ftp.BridaVan
{
    using System;
    using System.Reflection;
    using System.Text.RegularExpressions;

    using Dorrivan.FtpServer;
    using Dorrivan.Ftp.BridaVan.MelaTraceService;
    using Dorrivan.Services.CommonInterfaces;
    using Dorrivan.Tools.Common;
    using System.ServiceModel;
    using System.ServiceModel.Channels;
    using Dorrivan.LogAnalyzer.Contracts;
    using Dorrivan.Conversion;
    using Dorrivan.PremiumLogAnalyzer;
    using Dorrivan.MelaThermLogAnalyzer;
    using Dorrivan.ProfiLogAnalyzer;
    using Dorrivan.C45LogAnalyzer;

    /// <summary>
    /// Stateless helpers: each call builds its own CommunicationServiceClient, mostly from the
    /// default endpoint configuration, so no connection is shared between calls.
    /// </summary>
    public static class Extensions
    {
        #region Public Methods and Operators


        /// <summary>
        /// Auf den Melatrace-Endpoints schauen um den Hostnamen zu finden
        /// </summary>
        /// <param name="loggingService">Logging</param>
        /// <returns>Hostname</returns>
        public static string GetMELAtraceHostname(ILoggingServiceCommon loggingService)
        {
            string result;

            try
            {
                // The client is only constructed, never opened, so reading the host sends no
                // message to the service; a missing endpoint configuration throws here and ends in
                // the catch.
                using (var client = new CommunicationServiceClient())
                {
                    result = client.Endpoint.Address.Uri.Host;
                }

                return result;
            }
            catch (Exception ex)
            {
                // loggingService is dereferenced without a null check here, so callers must pass a
                // logger; the null return means the host could not be determined.
                loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }


        /// <summary>
        /// Behandeln des Protokollprotokolls
        /// </summary>
        /// <param name="loggingService">The protokoll service.</param>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.ComponentModel.PropertyChangedEventArgs" /> instance containing the event data.</param>
        /// <returns>
        /// -1 im Fehlerfall sonst 0
        /// </returns>
        public static int HandleProgramProtocol(ILoggingServiceCommon loggingService, object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            try
            {
                // GetType() equality matches ClientConnection exactly, so events raised by a
                // subclass are ignored and the method returns 0.
                if (sender != null && sender.GetType() == typeof(ClientConnection))
                {
                    // The property name comes from the lambda through GetPropertyName; every other
                    // PropertyChanged event falls through to return 0, and a null e throws and
                    // returns -1.
                    if (Tools.Common.Common.GetPropertyName((ClientConnection cc) => cc.RuntimeProgramProtocolPath) == e.PropertyName)
                    {
                        var clientConnectionSender = sender as ClientConnection;
                        if (clientConnectionSender != null)
                        {
                            string path = clientConnectionSender.RuntimeProgramProtocolPath;

                            // PrgProt lesen
                            var myRealProgramm = new PrgProtFileAnalyzer();
                            // Init returns -2 for an empty path and -1 when no log object could be
                            // built; in both cases nothing is sent and the method returns 0.
                            if (myRealProgramm.Init(path) == 0)
                            {
                                bool? realProg = myRealProgramm.IsRealProgram;
                                bool? hasEndTime = myRealProgramm.HasEndTime();
                                loggingService.Info(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " PrgProtFileAnalyzer.IsRealProgram: " + realProg);
                                loggingService.Info(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " PrgProtFileAnalyzer.HasEndTime(): " + hasEndTime);
                                // Both nullable flags must be exactly true, so a null from a
                                // failed read counts as not finished. The send result (0 sent, 1
                                // open failed, -1 error) becomes this method's return value.
                                if (hasEndTime == true && realProg == true)
                                {
                                    // Programm müsste beendet sein
                                    return SendProgramFinishedToMELAtrace(loggingService, path);
                                }
                            }
                        }
                    }
                }

                return 0;
            }
            catch (Exception ex)
            {
                loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                // Any exception ends here, including exceptions from parsing the file name in
                // Init, which Init itself does not catch.
                return -1;
            }
        }

        /// <summary>
        /// Test ob MELAtrace laut endpointAdress gerade erreichbar ist
        /// </summary>
        /// <param name="loggingService">The logging service (nullable).</param>
        /// <param name="hostOrIp">The host or ip (can be null)</param>
        public static bool IsMELAtraceAvailable(ILoggingServiceCommon loggingService, string hostOrIp)
        {
            try
            {
                string eaString;
                Binding eaBinding;
                // Prefix fed into the ReplaceHostName regex; a configured URI that does not match
                // the net.pipe pattern makes ReplaceHostName return null.
                const string protocollPraefix = @"net.pipe";
                // The first client only reads the configured URI and binding; the second client
                // below reuses that binding with the host swapped for hostOrIp.
                using (var client = new CommunicationServiceClient())
                {
                    string eAdress = client.Endpoint.Address.Uri.ToString();
                    eaString = ReplaceHostName(protocollPraefix, eAdress, hostOrIp);
                    eaBinding = client.Endpoint.Binding;
                }

                // A null address from ReplaceHostName makes the EndpointAddress constructor throw,
                // so a URI that could not be rewritten ends in the catch and returns false.
                using (var client2 = new CommunicationServiceClient(eaBinding, new EndpointAddress(eaString)))
                {
                    // Opening the channel and sending a one-way ProgramFinished with a null path
                    // is the reachability test; success means both steps ran without an exception.
                    client2.Open();
                    client2.ProgramFinished(null);
                    client2.Close();
                }
                return true;
            }
            catch (Exception ex)
            {
                // loggingService may be null here, as its parameter documentation states, and then
                // logging is simply skipped.
                if (loggingService != null)
                {
                    loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                }

                return false;
            }
        }

        /// <summary>
        /// Test ob MELAtrace laut endpointAdress gerade erreichbar ist
        /// </summary>
        /// <param name="loggingService">Logging class</param>
        /// <returns>0 im Erfolgsfall sonst -1</returns>
        public static int IsServiceAvailable(ILoggingServiceCommon loggingService)
        {
            try
            {
                // Same probe as IsMELAtraceAvailable but against the configured address unchanged,
                // reporting 0 or -1; here the logger must be non-null for the catch.
                using (var client = new CommunicationServiceClient())
                {
                    client.Open();
                    client.ProgramFinished(null);
                    client.Close();
                }

                return 0;
            }
            catch (Exception ex)
            {
                loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Try to create Subdir and file (and remove them after).
        /// </summary>
        /// <returns>0 im Erfolgsfall, -2 wenn das Verzeichnis fehlt, sonst -1</returns>
        public static int TryToCreateDirAndFile(ILoggingServiceCommon loggingService, string baseDir)
        {
            try
            {
                // -2 separates a missing base directory from any other failure, which reaches the
                // catch as -1.
                if (!Directory.Exists(baseDir))
                {
                    if (loggingService != null) loggingService.ErrorFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Verzeichnis (" + baseDir + ") existiert nicht");
                    return -2;
                }
                // The current tick count names both the test folder and the file, e.g. ticks
                // 638000000000000000 give baseDir\638000000000000000\638000000000000000.tst, so
                // repeated calls seldom reuse a name.
                var tick = DateTime.Now.Ticks.ToString();
                var testDir = Path.Combine(baseDir, tick);
                var testFile = Path.Combine(testDir, tick + @".tst");

                // Leftovers with the same name are removed first so the steps below really test
                // creating; Directory.Delete is non-recursive and throws if the leftover folder
                // still holds entries, which yields -1.
                if (File.Exists(testFile))
                {
                    if (loggingService != null) loggingService.WarnFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Datei (" + testFile + ") existierte noch!");
                    File.Delete(testFile);
                }
                if (Directory.Exists(testDir))
                {
                    if (loggingService != null) loggingService.WarnFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Verzeichnis (" + testDir + ") existierte noch!");
                    Directory.Delete(testDir);
                }

                Directory.CreateDirectory(testDir);
                if (loggingService != null) loggingService.InfoFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Test: CreateDirectory(" + testDir + ") erfolgreich");

                // File.CreateText creates or overwrites the file, and the using block closes the
                // writer before the file is deleted below.
                using (var sw = File.CreateText(testFile))
                {
                    sw.WriteLine("Test");
                }

                if (loggingService != null) loggingService.InfoFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Test: Erzeugen/Schreiben (von/in '" + testFile + "') erfolgreich");

                // The file is deleted before its folder because Directory.Delete without the
                // recursive flag only removes an empty directory.
                File.Delete(testFile);
                if (loggingService != null) loggingService.InfoFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Test: Löschen (" + testFile + ") erfolgreich");

                Directory.Delete(testDir);
                if (loggingService != null) loggingService.InfoFormat(typeof(Extensions), "{0}: {1}", MethodBase.GetCurrentMethod().Name, "Test: Löschen (" + testDir + ") erfolgreich");

                return 0;
            }
            catch (Exception ex)
            {
                if (loggingService != null)
                {
                    loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                }

                return -1;
            }

        }

        #endregion

        #region Methods

        /// <summary>
        /// Replaces the hostname of an EndpointAdress Uri
        /// </summary>
        /// <param name="bindingPraefix">The binding praefix (without "://").</param>
        /// <param name="uri">ToString() of EndpointAdress.Uri</param>
        /// <param name="hostname">The new Hostname (only the pure Host/IP-Address)</param>
        /// <returns>
        /// new endpointAddress String
        /// </returns>
        private static string ReplaceHostName(string bindingPraefix, string uri, string hostname)
        {
            try
            {
                // Group 1 is the prefix with "://", group 2 the old host from the character class,
                // and group 3 a slash, because the lazy ".*?" matches nothing.
                string regPattern = @"(" + bindingPraefix + @"://)([a-z,A-Z,0-9,.,_]*)(/.*?)";
                if (!Regex.IsMatch(uri, regPattern))
                {
                    return null;
                }

                // eaStringList enthaelt die Teile der Adresse, z.B. "net.pipe://", "localhost", "/", "MELAtraceService/"
                string[] eaStringList = Regex.Split(uri, regPattern);

                return eaStringList[1] + hostname + eaStringList[3] + eaStringList[4];
            }
            catch (Exception)
            {
                // null tells the caller that no rewritten address exists.
                return null;
            }
        }

        /// <summary>
        /// Sendet "ProgramFinished" und den Pfad des fertigen Programmprotokolls and MELAtrace Windows Service
        /// </summary>
        /// <param name="loggingService">Logging</param>
        /// <param name="path">Pfad des Programmprotokolls</param>
        /// <returns>-1 im Fehlerfall, 1 wenn die Verbindung nicht geoeffnet werden konnte, sonst 0</returns>
        private static int SendProgramFinishedToMELAtrace(ILoggingServiceCommon loggingService, string path)
        {
            // Declared outside the try so the outer catch can abort it; it stays null if the
            // constructor itself throws, hence client?.Abort().
            CommunicationServiceClient client = null;

            try
            {
                client = new CommunicationServiceClient();

                var endpointAddress = client.Endpoint.Address.Uri.ToString();
                // The address is logged only for diagnostics; an empty one does not stop the send.
                if (!string.IsNullOrEmpty(endpointAddress))
                {
                    loggingService.InfoFormat(typeof(Extensions), "{0}: Endpoint-Adress: {1}", MethodBase.GetCurrentMethod().Name, endpointAddress);
                }

                try
                {
                    // Open failures are caught separately so they return 1, distinct from the -1
                    // of every other error.
                    client.Open();
                }
                catch (Exception exOpen)
                {
                    loggingService.WarnFormat(
                        typeof(Extensions), 
                        MethodBase.GetCurrentMethod().Name + ": CommunicationServiceClient.Open() failed (" + exOpen.Message + ")");

                    // A client whose Open failed is faulted, so Abort rather than Close releases
                    // it without raising another exception.
                    client.Abort();
                    return 1;
                }

                // ProgramFinished is one-way, so returning normally means the message was sent,
                // not that the service processed the path.
                client.ProgramFinished(path);
                loggingService.InfoFormat(typeof(Extensions), "{0}: LoadManagement.ProgramFinished('{1}') called", MethodBase.GetCurrentMethod().Name, path);
                client.Close();
                return 0;
            }
            catch (Exception ex)
            {
                loggingService.Error(typeof(Extensions), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                client?.Abort();
                return -1;
            }
        }

        #endregion
    }

    /// <summary>
    /// Wertet ein Programmprotokoll aus
    /// </summary>
    public class PrgProtFileAnalyzer
    {
        private string _filePath = null;

        /// <summary>
        /// Holds whichever analyzer result Init produced; it is read only as IDorrivanLogData, so
        /// an object not implementing that interface makes both queries return null.
        /// </summary>
        private object _logObject = null;

        public bool? IsRealProgram
        {
            get
            {
                try
                {
                    // null when Init has not succeeded or the stored object lacks the interface.
                    return (_logObject as IDorrivanLogData)?.IsRealProgram;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public bool? HasEndTime()
        {
            try
            {
                // Because EndTime turns every failure into null, this gives false rather than null
                // when no log is loaded; an empty or null end time gives false and any non-empty
                // text gives true.
                return !string.IsNullOrEmpty(EndTime());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Liest das Programmprotokoll ein
        /// </summary>
        /// <param name="path">Pfad/Dateiname des Programm Protokolls</param>
        /// <returns>0 im Erfolgsfall, -2 ohne Pfad, sonst -1</returns>
        public int Init(string path)
        {
            // Both fields are reset first, so a failed Init also discards the result of an earlier
            // successful one.
            _filePath = path;
            _logObject = null;

            if (string.IsNullOrEmpty(_filePath))
            {
                return -2;
            }

            // Dateibezeichnung parsen
            var pp = Translator.DecodeFileName(Path.GetFileName(_filePath));

            // Only the fifth element of the decoded file name picks the analyzer; any other value
            // leaves _logObject null and Init returns -1. Exceptions from decoding or from the
            // analyzers are not caught here and reach the caller.
            if (pp[4] == "PremiumFarbe" || pp[4] == "Premium" || pp[4] == "Profi" || pp[4] == "C45" || pp[4] == "MELAtherm")
            {
                switch (pp[4])
                {
                    // "Premium" and "PremiumFarbe" share the Premium analyzer.
                    case "Premium":
                    case "PremiumFarbe":
                        _logObject = new Premium().GetPremiumLogInfo(path, false);
                        break;
                    case "MELAtherm":
                        _logObject = new MelaTherm().GetMelaThermLogInfo(path, false);
                        break;
                    case "Profi":
                        _logObject = new ProfiClass().GetProfiClassLogInfo(path, false);
                        break;
                    case "C45":
                        _logObject = new C45().GetC45LogInfo(path, false);
                        break;
                }
            }

            // -1 also covers a known type whose analyzer returned null.
            if (_logObject == null) return -1;

            return 0;
        }

        private string EndTime()
        {
            try
            {
                // Private helper behind HasEndTime that returns the raw end time text, or null
                // when no log data is loaded.
                return (_logObject as IDorrivanLogData)?.EndTime;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }


}
