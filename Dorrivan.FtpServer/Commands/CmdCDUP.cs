/*
 * Handles the FTP CDUP command by moving the connection's current sub-path up one
 * backslash-separated level, or to empty at the top. It reads and writes CurrentSubPath on the
 * ClientConnection, then sends the CDUP reply code with the base directory and the new sub-path.
 * It returns 0 on success and -1 on any exception.
 */
using System;

namespace Dorrivan.FtpServer.Commands
{
    public class CmdCDUP : BaseCommand
    {
        #region constructor...
        public CmdCDUP(): base(Common.E_FtpCommand.CDUP)
        {
        }
        #endregion

        public override int Process(FtpSite site, ClientConnection cc, string arguments, Action<String> onFailed)
        {
            try
            {
                base.Process(site, cc, arguments, null);

                string parentPath = cc.CurrentSubPath;

                if (!String.IsNullOrEmpty(parentPath))
                {
                    // im parentPath sollte als letzter Rest ein \ stecken, daher wieder weg schmeissen:
                    parentPath = parentPath.TrimEnd('\\');

                    // Example: "a\b\" is trimmed to "a\b", which gives index 1, so the sub-path
                    // becomes "a"; "a" has no backslash and so becomes empty.
                    int lastSlashPosition = parentPath.LastIndexOf("\\", StringComparison.Ordinal);

                    if(lastSlashPosition >= 0)
                    {
                        parentPath = parentPath.Substring(0, lastSlashPosition);
                        cc.CurrentSubPath = parentPath;
                    }
                    else
                    {
                        cc.CurrentSubPath = string.Empty;
                    }
                }
                else
                {
                    cc.CurrentSubPath = string.Empty;
                }

                string sResponse = Server.ResponseCodeCDUP;

                sResponse = sResponse + " CDUP command successful (aktuelles Verzeichnis: " + cc.RefUserAccount.BaseDirectory + cc.CurrentSubPath + ")";
                cc.SendResponse(sResponse);

                return 0;
            }
            catch (Exception)
            {
                // Any exception returns -1 without calling onFailed.
                return -1;
            }
        }
    }
}
