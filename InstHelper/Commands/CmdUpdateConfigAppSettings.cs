/*
 * Takes a file path, a key and a value from the second to fourth arguments and passes them to
 * Common.SaveAppConfig. It returns 0 only when that call returns 0, and -1 otherwise.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstHelper.Commands
{
    public class CmdUpdateConfigAppSettings : CmdBase
    {
        public CmdUpdateConfigAppSettings()
            : base("update-app-config-appsettings")
        { }

        public override int Process(string[] args, StreamWriter sw)
        {
            sw.WriteLine(MethodBase.GetCurrentMethod().Name + " called");
            try
            {
                // Reading args[3] here means a call with fewer than four arguments throws before
                // anything is saved, so it ends in the catch with -1.
                sw.WriteLine(MethodBase.GetCurrentMethod().Name + " {0} {1} {2}", args[1], args[2], args[3]);

                if (args[1].IndexOf('"') >= 0)
                {
                    // The path was logged above with its quotes. Each double quote now becomes a
                    // space, and the change is written into the caller's array.
                    args[1] = args[1].Replace('"', ' ');
                    sw.WriteLine(MethodBase.GetCurrentMethod().Name + " Anführungszeichen im Dateipfad entfernt.");
                }

                string result = null;
                int res = Common.SaveAppConfig(args[1], args[2], args[3], ref result);
                if (res != 0)
                    throw new Exception(string.Format("Common.SaveAppConfig() failed: {0}  (info: {1})", res, result));
                return 0;
            }
            catch (Exception ex)
            {
                sw.WriteLine(MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                Console.WriteLine(ex.Message);
                return -1;
            }
        }
    }
}
