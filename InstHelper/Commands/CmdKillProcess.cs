/*
 * Passes the second argument to Common.KillProcess and returns that call's result. Any exception,
 * including one from a missing argument, is written to the log and the console and becomes -1.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstHelper.Commands
{
    public class CmdKillProcess : CmdBase
    {
        public CmdKillProcess()
            : base("kill-process")
        { }

        public override int Process(string[] args, StreamWriter sw)
        {
            sw.WriteLine(MethodBase.GetCurrentMethod().Name + " called");
            try
            {
                sw.WriteLine(MethodBase.GetCurrentMethod().Name + " {0}", args[1]);
                return Common.KillProcess(args[1]);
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
