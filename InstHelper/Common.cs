using System;
using System.Configuration;
using System.Diagnostics;
using System.Threading;
using System.Xml;

namespace InstHelper
{
    public abstract class Common
    {
        /// <summary>
        /// prüft ob Prozess mit bestimmtem Namen nicht mehr läuft
        /// </summary>
        public static int IsProcessFinished(string strProcName, int timeoutSec)
        {
            const int checkTimeMS = 500;
            var maxWait = timeoutSec * (1000 / checkTimeMS);
            var cnt = 0;
            for (var i = 0; i < maxWait; i++)
            {
                Thread.Sleep(checkTimeMS);
                if (IsProcessRunning(strProcName, ref cnt) != 0) return 0; // process is not running anymore (or check failed)
            }
            return 1;
        }

        /// <summary>
        /// prüft, ob ein Prozess mit dem angegebenen Namen läuft
        /// </summary>
        /// <param name="strProcName">Name des zu prüfenden Prozesses</param>
        /// <param name="cnt">wenn der Prozess läuft, wird die Anzahl der Prozesse zurückgegeben</param>
        /// <returns>
        /// 0: der Prozess läuft
        /// 1: der Prozess läuft nicht
        /// -1: im Falle einer Exception
        /// -2: wenn die Methode auf einer nicht unterstützten Plattform aufgerufen wird
        /// </returns>
        public static int IsProcessRunning(string strProcName, ref int cnt)
        {
            try
            {
                strProcName = strProcName.ToUpper();
                strProcName = strProcName.Replace(".EXE", string.Empty);
                cnt = 0;
                Process[] processes = Process.GetProcessesByName(strProcName); // case insensitive
                if (0 == processes.GetLength(0))
                    return 1;  // 1-->bool false
                cnt = processes.GetLength(0);
                return 0;   // 0-->bool true
            }
            catch (PlatformNotSupportedException)
            {
                return -2;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// prüft, ob ein Prozess mit dem angegebenen Namen läuft
        /// </summary>
        /// <param name="strProcName">Name des zu prüfenden Prozesses</param>
        /// <param name="ps">Bei Rückgabewert TRUE enthält 'ps' die gefundenen Prozesse</param>
        /// <returns>TRUE wenn der Prozess vorhanden ist, ansonsten FALSE</returns>
        public static bool IsProcessRunning(string strProcName, ref Process[] ps)
        {
            try
            {
                // liegt evtl. nicht in Systemordner...
                string[] tempStr = strProcName.Split('\\');
                int tempLength = tempStr.Length;
                if (tempLength < 1)
                    throw new Exception("Split() failed");
                strProcName = tempStr[tempLength - 1];

                strProcName = strProcName.ToUpper();
                strProcName = strProcName.Replace(".EXE", string.Empty);
                ps = Process.GetProcessesByName(strProcName); // case insensitive
                if (ps == null || 0 == ps.GetLength(0))
                    return false;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// beendet einen Prozess über dessen Process-Namen (ohne Dateiendung '.exe')
        /// </summary>
        /// <param name="procName">Namen ohne Dateiendung</param>
        /// <returns>0 wenn alles okay, -1 im Fehlerfall</returns>
        public static int KillProcess(string procName)
        {
            Process[] processes = null;
            try
            {
                if (IsProcessRunning(procName, ref processes))
                {
                    foreach (Process p in processes)
                    {
                        p.Kill();
                        while (!p.WaitForExit(500))
                            Thread.Sleep(100);
                        p.Dispose();
                    }
                }
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        public static int SaveAppConfig(string exeConfigPath, string appSettingsKey, object value, ref string result)
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(exeConfigPath);
                configuration.AppSettings.Settings[appSettingsKey].Value = value.ToString();
                configuration.Save(ConfigurationSaveMode.Modified);
                ConfigurationManager.RefreshSection("appSettings");
                return 0;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }
        }

        /// <summary>
        /// aktualisiert den Wert (value-Attribute) eines XML-Node - ACHTUNG: kein INI- File
        /// </summary>
        /// <param name="pathCfgFile">dateipfad</param>
        /// <param name="nodePath">vollständiger pfad zum Node, dessen attibut ändert werden soll</param>
        /// <param name="newValue">zu speichernder Wert</param>
        /// <param name="result">evtl. Fehler werden zurückgegeben</param>
        /// <returns>0 wenn alles okay</returns>
        // ReSharper disable once InconsistentNaming
        public static int UpdateValue(string pathCfgFile, string nodePath, string newValue, ref string result)
        {
            try
            {
                var xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(pathCfgFile);
                XmlNode node = xmlDoc.SelectSingleNode(nodePath);
                if (node == null)
                    throw new Exception(string.Format("SelectSingleNode({0}) failed", nodePath));
                if (node.Attributes == null)
                    throw new Exception("node.Attributes is NULL");
                node.Attributes["value"].Value = newValue;
                xmlDoc.Save(pathCfgFile);
                return 0;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }
        }
    }
}
