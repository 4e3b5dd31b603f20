using System;
using System.IO;

namespace Dorrivan.AccessRightsLib
{
    /// <summary>
    /// Prüft Zugriffsrechte auf Verzeichnisse (FTP-Server: App-Start und WCF CanWriteInDirectory; FtpGUI: AccessRights)
    /// </summary>
    public class AccessRightsFactory
    {
        /// <summary>
        /// Prüft, ob im Verzeichnis geschrieben werden darf: es wird eine Testdatei angelegt und wieder gelöscht.
        /// </summary>
        /// <param name="path">Verzeichnis</param>
        /// <returns>true - schreibbar, false - Verzeichnis fehlt oder ist nicht schreibbar, null - Prüfung nicht möglich (z.B. ungültiger Pfad)</returns>
        public static bool? CanWriteInDirectory(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    return null;
                }

                if (!Directory.Exists(path))
                {
                    return false;
                }

                string testFile = Path.Combine(path, "~" + Guid.NewGuid().ToString("N") + ".tst");
                try
                {
                    using (FileStream fs = new FileStream(testFile, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose))
                    {
                        fs.WriteByte(0);
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    return false;
                }
                catch (IOException)
                {
                    return false;
                }

                if (File.Exists(testFile))
                {
                    File.Delete(testFile);
                }

                return true;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
