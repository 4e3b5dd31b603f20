/*
 * Builds a WinServiceController from the name in the second argument and returns what its Start
 * method returns. If anything throws, such as a missing name, the message goes to the log and the
 * console and the result is -1.
 */
using System;
using System.IO;
using System.Reflection;

namespace InstHelper.Commands
{
    public class CmdStartWinService : CmdBase
    {
        public CmdStartWinService()
            : base("start-winservice")
        { }

        public override int Process(string[] args, StreamWriter sw)
        {
            sw.WriteLine(MethodBase.GetCurrentMethod().Name + " called");
            try
            {
                sw.WriteLine(MethodBase.GetCurrentMethod().Name + " {0}", args[1]);
                var wsc = new WinServiceController(args[1]);
                return wsc.Start();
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
