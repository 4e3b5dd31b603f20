/*
 * Reads dash-prefixed options, opens InstHelper.log and runs the one registered command whose
 * identifier equals the first argument. Options must be parsed first, because the applog option
 * decides whether the log is appended to or overwritten. The whole argument array, options
 * included, is handed to the command. For example, "kill-process app.exe -applog" gives args[1] =
 * app.exe and appends to the log. Errors that reach Main are only printed to the console.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using InstHelper.Commands;

namespace InstHelper
{
    public class Program
    {
        /// <summary>
        /// Filled inside the using block, so the list exists only once the log file is open.
        /// </summary>
        private static readonly List<CmdBase> Commands = new List<CmdBase>();
        /// <summary>
        /// Stays null when no known option was given, which OptionalParameterContains reads as
        /// absent.
        /// </summary>
        private static CmdBase.EOptions[] _options; 

        public static void Main(string[] args)
        {
            try
            {
                var res = CheckForOptions(args, ref _options);
                if (res < 0)
                {
                    // This help path runs before the log is opened, so nothing is written to the
                    // file.
                    ShowHelp(null);
                    return;
                }

                var append = false;
                // Results 1 and 2 mean no options, so the log is overwritten.
                if (res == 0)
                {
                    var appendLog = OptionalParameterContains(CmdBase.EOptions.applog);
                    // A null result from a failed check counts as not set.
                    if (appendLog == true) append = true; 
                }

                // The file name has no directory, so it is resolved against the current working
                // directory.
                using (var sw = new StreamWriter("InstHelper.log", append))
                {
                    Commands.Add(new CmdUpdateConfigAppSettings());
                    Commands.Add(new CmdUpdateConfigSettings());
                    Commands.Add(new CmdStartWinService());
                    Commands.Add(new CmdKillProcess());

                    // With no arguments at all, only the help text is shown and logged.
                    if (args.GetLength(0) == 0)
                    {
                        ShowHelp(sw);
                        return;
                    }
                    // The first argument is logged even when it is an option such as -applog,
                    // which matches no command and leads to help.
                    sw.WriteLine(args[0]);
                    var cmds = Commands.Where(o => o.Ident == args[0]);
                    if (!cmds.Any())
                    {
                        ShowHelp(sw);
                        return;
                    }
                    // The four registered identifiers differ, so a match yields exactly one
                    // command.
                    CmdBase cmd = cmds.Single();
                    res = cmd.Process(args, sw);
                    if (res != 0)
                        sw.WriteLine(string.Format("{0} cmd.Process() returned: {1}", MethodBase.GetCurrentMethod().Name, res));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(MethodBase.GetCurrentMethod().Name + " Error: " + ex.Message);
            }
        }

        /// <summary>
        /// prüft die Argumente auf bekannte Optionen mit vorgestelltem "-"
        /// </summary>
        /// <param name="args"></param>
        /// <param name="options"></param>
        /// <returns></returns>
        private static int CheckForOptions(string[] args, ref CmdBase.EOptions[] options)
        {
            try
            {
                // Returns 2 when the enum has no names, 1 when no argument names a known option, 0
                // when options were stored, and -1 on an exception.
                var names = Enum.GetNames(typeof(CmdBase.EOptions));
                if (names.GetLength(0) == 0)
                    return 2;  // keine Optionalparameter vorhanden

                // The match is case-sensitive, so "-AppLog" is ignored and counts as no option.
                IEnumerable<string> query = from n in args where n.StartsWith("-") && names.Contains(n.Substring(1).Trim()) select n;
                query = query.Select(o => o.Substring(1));
                // The query is lazy and runs again in the loop below.
                if (!query.Any())
                    return 1; // es gibt Optionalparameter, aber nicht in der erlaubten Liste, ODER: nicht angegeben worden

                var tempList = new List<CmdBase.EOptions>();
                foreach (var identifier in query)
                    tempList.Add((CmdBase.EOptions)Enum.Parse(typeof(CmdBase.EOptions), identifier));

                // A repeated option such as "-applog -applog" is stored twice, which does not
                // change the result of the membership test.
                options = tempList.ToArray();
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(MethodBase.GetCurrentMethod().Name + " Error: " + ex.Message);
                return -1;
            }
        }

        private static bool? OptionalParameterContains(CmdBase.EOptions o)
        {
            try
            {
                if (_options == null) return false;
                // True when at least one stored option equals o.
                return _options.Where(e => e == o).Any();
            }
            catch (Exception ex)
            {
                Console.WriteLine(MethodBase.GetCurrentMethod().Name + " Error: " + ex.Message);
                // Null signals that the check failed rather than finding no option.
                return null;
            }
        }

        private static void ShowHelp(StreamWriter sw)
        {
            try
            {
                // A null writer, as passed before the log is opened, gives console output only.
                if (sw != null) sw.WriteLine(MethodBase.GetCurrentMethod().Name + " called");
                Console.WriteLine("possible commands:");
                Console.WriteLine(@"  1) update-app-config-appsettings <Pfad EXE-Datei> <appSettings Key> <appSettings value> [options]");
                Console.WriteLine(@"  2) update-config-settings <Pfad Config-Datei> <pfad> <value> [options]");
                Console.WriteLine(@"  3) start-winservice <Service-Name> [options]");
                Console.WriteLine(@"  4) kill-process <Process name with fileextension> [options]");
                Console.WriteLine();
                Console.WriteLine("optional command parameters:");
                // The enum value prints by its name, giving "-applog".
                Console.WriteLine(" -{0}      (append if the logfile exist)", CmdBase.EOptions.applog);
            }
            catch (Exception)
            { }
        }
    }
}
