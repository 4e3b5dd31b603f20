/*
 * Provides static helpers shared by both GUIs. It holds the process names and the net.tcp address
 * pattern, and it rewrites the server address and port in the GUI config and in both server
 * .config files. It also creates and registers WCF clients, opens the help file, and offers small
 * window and message-box utilities. Most methods return 0 on success and a negative code on
 * failure, catching exceptions instead of letting them escape.
 */
using System;
using Dorrivan.Services.CommonInterfaces;
using Dorrivan.MultiLanguage.WPF;
using System.Xml;
using System.ServiceModel;
using System.Reflection;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using static Dorrivan.FtpServer.Account;
using SRefFtpServer = Dorrivan.SharedGUI.SRefFtpServer;
using DorrivanTools = Dorrivan.Tools.Common;
using System.Windows;
using config = System.Configuration;

namespace Dorrivan.SharedGUI
{
    public static class Common
    {
        public const string FormatStringClientServiceContractUrl = "net.tcp://{0}/IServerServiceContract";
        public const string FtpManagementGuiProcessName = "DorrivanFtpGUI.exe";
        public const string FtpServerAppProcessName = "Dorrivan.FtpServerGui.exe";
        public const string FtpServerServiceProcessName = "Dorrivan.FtpServerWinService.exe";
        public const string FtpWinServiceName = "DORRIVAN.FTP-Server";

        /// <summary>
        /// Writes the address in three places: the wcfIpAddrFtpServer value in the GUI config, and
        /// the IpWcfServiceHost value in the server app's and the service's .config files. For
        /// example, srv:8000 with newPort 9000 is stored as srv:9000 and remembers 8000 as
        /// undoPort; with newPort null it is stored as srv.
        /// </summary>
        public static int ChangeCommunicationConfiguration(Window owner, bool undoByError, int? newPort, string pathGuiCfg, string appExecDir, MultiLanguageProvider mlp)
        {
            int? undoPort = null;
            try
            {
                // ipAddr aus GuiCfg holen, weil dort der (evtl. gerade neu eingetragene) Wert ist
                XmlDocument cfg = LoadConfigDocument(pathGuiCfg);
                // When the file cannot be loaded, LoadConfigDocument returns null, so a missing
                // file or a missing node ends in the catch block.
                XmlNode ipAddrNode = cfg.SelectSingleNode("//" + "add[@key='wcfIpAddrFtpServer']");
                string ipAddr = ipAddrNode.Attributes["value"].Value;

                if (ipAddr.Contains(":"))
                {
                    // The old port is taken before anything is written, so the catch block can
                    // restore it.
                    undoPort = Convert.ToInt32(ipAddr.Substring(ipAddr.IndexOf(":") + 1)); // falls noetig Undo durchführen
                    ipAddr = ipAddr.Substring(0, ipAddr.IndexOf(":"));
                }
                if (newPort != null)
                    ipAddr += ":" + newPort;
                ipAddrNode.Attributes["value"].Value = ipAddr;
                
                // ipAddr in die GuiCfg.config eintragen
                cfg.Save(pathGuiCfg);

                // ipAddr in die app.config von ActiveProcessApp eintragen
                string
                    confApp = Path.Combine(appExecDir, Common.FtpServerAppProcessName + ".config"),
                    result = null;
                // A config file that does not exist is skipped without error; when saving fails,
                // its message is put into the localised exception text.
                if (File.Exists(confApp))
                    if (SaveInAppConfig(confApp, "IpWcfServiceHost", ipAddr, ref result) != 0)
                        throw new Exception(String.Format(mlp.GetValue("shg_Common", "ExceptionChanges"), result));

                // ipAddr in die app.config vom ServerService eintragen
                confApp = Path.Combine(appExecDir, Common.FtpServerServiceProcessName + ".config");
                if (File.Exists(confApp))
                    if (SaveInAppConfig(confApp, "IpWcfServiceHost", ipAddr, ref result) != 0)
                        throw new Exception(String.Format(mlp.GetValue("shg_Common", "ExceptionChanges"), result));
                
                return 0;
            }
            catch (Exception ex)
            {
                if (undoByError)
                {
                    if (owner != null)
                        MessageBox.Show(owner, "Error: " + ex.Message, (mlp != null ? mlp.GetValue("Allgemein", "Titel") : "FTP communication configuration"));
                    // The undo call runs with undoByError false, so a failing undo is not undone
                    // again; the method returns -1 either way.
                    ChangeCommunicationConfiguration(owner, false, undoPort, pathGuiCfg, appExecDir, mlp); // Aenderungen zurückfuehren
                }
                return -1;
            }
        }

        /// <summary>
        /// The new client reuses the binding of the existing client, so sc must not be null;
        /// otherwise the error is logged and -1 returned.
        /// </summary>
        public static int ConnectReConnectToServer(ILoggingServiceCommon logs, InstanceContext iContext, ref SRefFtpServer.ServerServiceContractClient sc, string srvIpAddr, string appName)
        {
            try
            {
                sc = new SRefFtpServer.ServerServiceContractClient(iContext, sc.Endpoint.Binding, new EndpointAddress(String.Format(FormatStringClientServiceContractUrl, srvIpAddr)));
                return 0;
            }
            catch (Exception ex)
            {
                logs.Error(typeof(Common), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Shows a transparent, borderless 1x1 window in the top-left corner, hidden from the
        /// taskbar; the caller must close it.
        /// </summary>
        public static Window CreateHiddenWindow()
        {
            Window w = new Window
            {
                AllowsTransparency = true,
                Background = Brushes.Transparent,
                WindowStyle = WindowStyle.None,
                Top = 0,
                Left = 0,
                Width = 1,
                Height = 1,
                ShowInTaskbar = false
            };
            w.Show();
            return w;
        }

        public static void FtpServerMessageShowAsMsgBox(string context, string description, int level)
        {
            var stil = MessageBoxImage.Information;
            // Maps level 0 to Information, 1 to Warning and -1 to Error; any other level keeps
            // Information.
            switch (level)
            {
                case 0:
                    stil = MessageBoxImage.Information;
                    break;
                case 1:
                    stil = MessageBoxImage.Warning;
                    break;
                case -1:
                    stil = MessageBoxImage.Error;
                    break;
            }
            MessageBox.Show(description, context, MessageBoxButton.OK, stil);
        }

        /// <summary>
        /// Returns null on any load or parse error instead of throwing.
        /// </summary>
        public static XmlDocument LoadConfigDocument(string Path)
        {
            try
            {
                XmlDocument c = new XmlDocument();
                c.Load(Path);
                return c;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Only updates a key that already exists in the running config, otherwise it returns -2.
        /// The change is saved to the executable's config, and the section is refreshed so that
        /// later AppSettings reads see the new value.
        /// </summary>
        public static int SaveAppConfig(string appSettingsKey, object value, out string result)
        {
            result = null;
            try
            {
                if (config.ConfigurationManager.AppSettings[appSettingsKey] == null)
                    return -2;
                config.Configuration configWritable = config.ConfigurationManager.OpenExeConfiguration(config.ConfigurationUserLevel.None);
                configWritable.AppSettings.Settings[appSettingsKey].Value = value.ToString();
                configWritable.Save(config.ConfigurationSaveMode.Modified);
                config.ConfigurationManager.RefreshSection("appSettings");
                return 0;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// Edits the file as XML, changing the first appSettings entry whose key matches. If no key
        /// matches, the file is saved unchanged and 0 is returned; a value that is not a string
        /// fails the cast and gives -1 with the message.
        /// </summary>
        public static int SaveInAppConfig(string configPath, string appSettingsKey, object value, ref string result)
        {
            try
            {
                XmlDocument xDoc = LoadConfigDocument(configPath);
                foreach (XmlNode item in xDoc.SelectSingleNode("//appSettings").ChildNodes)
                    if (item.Attributes?["key"]?.Value == appSettingsKey) // Kommentare haben keine Attribute
                    {
                        item.Attributes["value"].Value = (string)value;
                        break;
                    }
                xDoc.Save(configPath);
                return 0;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }
        }

        public static int ShowHtmlHelp(string pathHelpFile, int? contextId)
        {
            try
            {
                // With contextId 42 the arguments become -mapid 42 followed by the help file path.
                DorrivanTools.Common.KillProcess("hh.exe"); // schließt geöffnete Hilfe (wenn nötig darf nur 1 Hilfe-Instanz geöffnet werden, wegen eventueller Context-Uebergabe)

                string args = contextId != null ? "-mapid " + contextId.Value + " " : string.Empty;
                args += pathHelpFile;
                return DorrivanTools.Common.StartProcess(true, "hh.exe", args);
            }
            catch (Exception)
            {
                return -1;
            }
        }


        // neues Verfahren: Registrierung des ACTIVE-Dienstes beim Server-Service; Grund: ipAddr scheint nicht bekannt zu sein, beim Registrierungsversuch über die ipAddr kommt es zu langen Timeouts (solange bis im ServerService kein Callback die ipAddr mehr enthält)
        public static int TryRegisterByFtpServer(ILoggingServiceCommon logs, InstanceContext iContext, SRefFtpServer.ServerServiceContractClient sc, string appName)
        {
            // Returns the code from the server's RegisterClient call, or -1 with a log entry when
            // the client is null or the call throws.
            try
            {
                if (sc == null)
                    throw new Exception("sc is NULL");
                return sc.RegisterClient(appName);
            }
            catch (Exception ex)
            {
                logs.Error(typeof(Common), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }
    }
}
