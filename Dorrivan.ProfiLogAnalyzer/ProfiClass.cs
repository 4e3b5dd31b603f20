/*
 * Reads one device log file into a ProfiClassLog. GetProfiClassLogInfo first fills placeholder
 * values, then takes the device type, serial number and batch from the file name, and reads the
 * text through ReadLogContentFromFile. It then picks a parser by file extension. GetLogData parses
 * the line-based data logs by fixed line positions and dash-separated sections, and calls
 * GetErrorFromLogContent for STR and DES files; GetLogGraphicData parses GPD and DEG logs, whose
 * fields sit on lines tagged with codes such as <010 and are split by '|'. Both parsers change and
 * return the same log object and wrap their own failures in a new exception. GetDataErrors runs
 * last and replaces values that do not parse as numbers or German dates with fallback values.
 */
using System;
using System.Collections.Generic;
using Dorrivan.Conversion;
using Dorrivan.LogWriter;
using System.IO;
using System.Reflection;
using System.Globalization;
using System.Text;
using Dorrivan.ProfiTextTransLib;
using Dorrivan.Tools.ProgramTypeChecker;

namespace Dorrivan.ProfiLogAnalyzer
{
    /// <summary>
    /// Has no fields, so each call builds its own ProfiClassLog and one instance can process
    /// several files one after another.
    /// </summary>
    public class ProfiClass
    {

        /// <summary>
        /// Only the graphic parser receives loadAllData, where it decides whether the graphic block
        /// is copied into GraphicData. If the content has no '-' at all, the method returns early
        /// with only the file-name fields set, and neither the parsers nor GetDataErrors run.
        /// </summary>
        public ProfiClassLog GetProfiClassLogInfo(string path, bool loadAllData)
        {
            try
            {
                // Verbose trace; the module and method names come from reflection on the running
                // method.
                LogWriter.LogWriter.LogTracer.WriteMessage("Profiklasseprotokoll wird verarbeitet", System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);

                ProfiClassLog log = new ProfiClassLog();

                FileInfo file = new FileInfo(path);

                // Placeholders for every field. Any field that no later step reassigns keeps its
                // value here: DeviceTypeShort always does, and for unrecognized extensions so do
                // DeviceName and Program.
                log.FilePath = "DateiPfad";
                log.FileName = "Dateiname unbekannt";
                log.FileExtension = "Dateiendung";
                log.LogType = "Protokolltyp";
                log.Content = "Inhalt unbekannt";
                log.ConvertedContent = "InhaltKonvertiert";

                log.DeviceName = "Autoklavname";
                log.DeviceType = "Autoklavtyp";
                log.DeviceTypeShort = "GeraeteArt";
                log.LastAccess = "LetzterZugriff";
                log.SerialNumber = "Seriennummer";
                log.Batch = "0";
                log.TotalBatches = "0";
                log.Program = "Programm";
                // Fallback date in dd.MM.yyyy form, which GetDataErrors accepts when no parser
                // overwrites it.
                log.Date = "01.01.1000";
                log.GraphicData = "Grafikdaten";
                log.MelawinGrafik = false;

                log.DeviceType = "Erstklassiker";

                log.FilePath = file.FullName;
                log.FileName = file.Name;
                // Upper-cased extension without the dot, e.g. ".pro" becomes "PRO"; the extension
                // checks below compare against these upper-case forms.
                log.FileExtension = file.Extension.ToUpper().Replace(".", string.Empty);
                log.LogType = "unknown";

                //Informationen aus dem Dateinamen auslesen
                string[] autoklavinformation = Translator.DecodeFileName(log.FileName);

                // Uses elements 0 to 3 of the decoded file name, so DecodeFileName must return at
                // least four entries or an IndexOutOfRangeException leaves this method. The serial
                // number joins the first three elements, so it includes the device type element.
                log.DeviceType = autoklavinformation[1];
                log.SerialNumber = autoklavinformation[0] + autoklavinformation[1] + autoklavinformation[2];
                log.Batch = autoklavinformation[3];

                //Letzten Zugriff auslesen
                log.LastAccess = file.LastWriteTime.ToString();

                //Prüfen ob Protokoll erst vor kurzem erstellt wurde
                TimeSpan protocolLife = DateTime.Now.Subtract(file.LastWriteTime);

                // True when the file was last written within the past hour. For example, a write
                // 45 minutes ago gives TotalHours 0.75, so NewLog is set. Both sides use local
                // time.
                if (protocolLife.TotalHours <= 1)
                {
                    log.NewLog = true;
                }
                else
                {
                    log.NewLog = false;
                }

                //Lizenzinformationen (nicht vorhanden)
                log.License = false;

                log.GraphicData = string.Empty;
                // On a read failure Content holds "EINLESEFEHLER". That text has no '-', so the
                // header check below returns before any parsing.
                log.Content = ReadLogContentFromFile(file);
                log.ConvertedContent = string.Empty;
                log.IsTextConverted = false;
                log.ErrorCode = string.Empty;

                // IndexOf returns 0 only when the content starts with Environment.NewLine. Two
                // characters are then removed, which matches a CR LF pair.
                if (log.Content.IndexOf(Environment.NewLine) == 0)
                    log.Content = log.Content.Substring(2, log.Content.Length - 2);

                //ggf. wird nur der Dateiheader gelesen
                if (!log.Content.Contains("-"))
                    return log;

                // These six extensions are the text data logs parsed by line position; GPD and DEG
                // are graphic logs with tagged lines. Any other extension skips parsing and keeps
                // only the file-name values.
                if (log.FileExtension == "PRO" || log.FileExtension == "STR" || log.FileExtension == "DEM" || log.FileExtension == "DES" || log.FileExtension == "STB" || log.FileExtension == "DEB")
                {
                    log = GetLogData(log);
                }
                else if (log.FileExtension == "GPD" || log.FileExtension == "DEG")
                {
                    log = GetLogGraphicData(log,loadAllData);
                }

                // Runs for every log that passed the header check, unrecognized extensions
                // included, so its fallbacks also apply to untouched placeholders.
                log = GetDataErrors(log, file);

                return log;
            }
            catch (Exception)
            {
                // Rethrows with the original stack. Parser exceptions already arrive wrapped with
                // their own prefixes.
                throw;
            }
        }

        /// <summary>
        /// Falls Daten nicht ausgelesen werden können, Standardwerte setzen
        /// </summary>
        /// <returns></returns>
        private ProfiClassLog GetDataErrors(ProfiClassLog log, FileInfo file)
        {
            // Only the success of TryParse matters; b and s are not read afterwards.
            int b, s;

            // A batch emptied by leading-zero trimming, e.g. "000" becoming "", fails the parse
            // and stays empty.
            if (!int.TryParse(log.Batch, out b))
            {
                log.Batch = string.Empty;
            }

            // TotalBatches "ERROR" from GetLogData, or "" from an all-zero field, becomes "0"
            // here.
            if (!int.TryParse(log.TotalBatches, out s))
            {
                log.TotalBatches = "0";
            }

            DateTime n;

            // The date must match one of the de-DE patterns exactly. The parsers pad values such
            // as "5.3.yyyy" to "05.03.yyyy" so that they fit dd.MM.yyyy.
            CultureInfo provider = CultureInfo.GetCultureInfo("de-DE");
            string[] d = provider.DateTimeFormat.GetAllDateTimePatterns();

            if (!DateTime.TryParseExact(log.Date, d, provider, DateTimeStyles.None, out n))
            {
                // On failure the program name is also replaced with "ERROR", overwriting any
                // parsed name.
                log.Date = "01.01.1000";
                log.Program = "ERROR";
            }

            // Compares with string.Empty, so placeholders or null values never trigger it; Content
            // is replaced only when all three fields are empty strings.
            if (log.DeviceName == string.Empty && log.DeviceType == string.Empty && log.DeviceTypeShort == string.Empty)
            {
                log.Content = "Unknown data!";
            }

            return log;
        }

        /// <summary>
        /// Liest Informationen aus einem Grafikprotokoll aus
        /// </summary>
        /// <param name="log"></param>
        /// <param name="loadAllData"></param>
        /// <returns></returns>
        private ProfiClassLog GetLogGraphicData(ProfiClassLog log, bool loadAllData)
        {
            try
            {
                // Cuts the graphic block out of Content, reads tagged header lines, then checks
                // the conversion marker range. Any exception is logged and rethrown with a
                // "ProfiClassicError" prefix.
                LogWriter.LogWriter.LogTracer.WriteMessage("Grafikprotokoll der Profiklasse wird verarbeitet", System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                //Handling für "besonderes" Grafikprotokoll: <130><120>
                if (log.Content.IndexOf("<120") > 0 && log.Content.IndexOf("<135") > 0)
                {
                    // Branch for when both "<120" and "<135" are found after position 0. With
                    // loadAllData, GraphicData is the text after the four-character "<130" marker,
                    // up to but not including "<135".
                    if (loadAllData)
                    {
                        log.GraphicData = log.Content.Substring(log.Content.IndexOf("<130") + 4, log.Content.Length - (log.Content.IndexOf("<130") + 4));
                        log.GraphicData = log.GraphicData.Substring(0, log.GraphicData.IndexOf("<135"));
                    }
                    // Content keeps the text before "<120", minus the one character just before
                    // that marker, and then everything from "<135" on. The tag loop and the <081
                    // check therefore still see the trailing sections.
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1) + log.Content.Substring(log.Content.IndexOf("<135"), log.Content.Length - log.Content.IndexOf("<135"));
                }
                else if (log.Content.IndexOf("<120") > 0)
                {
                    // Branch for when only "<120" is present. Here GraphicData keeps the "<130"
                    // marker itself and runs to the end, and Content is cut one character before
                    // "<120".
                    if (loadAllData)
                    {
                        log.GraphicData = log.Content.Substring(log.Content.IndexOf("<130"), log.Content.Length - log.Content.IndexOf("<130"));
                    }
                    log.Content = log.Content.Substring(0, log.Content.IndexOf("<120") - 1);
                }


                // Splitting on CR and trimming a leading LF gives clean lines for CR LF endings.
                // Each tag check is independent, so a later line with the same tag overwrites an
                // earlier value.
                string[] lines = log.Content.Split('\r');

                for (int i = 0; i <= lines.Length - 1; i++)
                {
                    string s = lines[i];
                    s = s.TrimStart('\n');

                    if (s.Contains("<010"))
                    {
                        // The value is the second '|' field, e.g. "<010|name|x" gives "name". A
                        // tagged line without '|' leaves DeviceName unchanged.
                        string[] sTemp = s.Split('|');

                        if (sTemp.Length > 1)
                        {
                            log.DeviceName = sTemp[1];
                            LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }
                    }

                    if (s.Contains("<015"))
                    {
                        string[] sTemp = s.Split('|');

                        if (sTemp.Length > 1)
                        {
                            log.Program = sTemp[1].Trim().Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }
                        else
                        {
                            // Unlike the other tags, a <015 line without '|' still sets a value:
                            // "unbestimmt".
                            log.Program = "unbestimmt";
                        }
                    }

                    if (s.Contains("<025"))
                    {
                        string[] sTemp = s.Split('|');

                        if (sTemp.Length > 1)
                        {
                            // This value is replaced at the end of the block from sTemp[1], which
                            // is only trimmed there, so inner spaces remain in the final Date.
                            log.Date = sTemp[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);

                            // A US-style "3/5/yyyy" becomes "3.5.yyyy", splits into three parts
                            // and is reordered day-first to "5.3.yyyy". Any other part count is
                            // kept as dotted text in its original order.
                            if (sTemp[1].Contains("/"))
                            {
                                //Datum im Amerikanischen Format setzen
                                sTemp[1] = sTemp[1].Replace('/', '.').Trim();
                                string[] dateArray = sTemp[1].Split('.');

                                if (dateArray.Length == 3)
                                {
                                    sTemp[1] = string.Format("{0}.{1}.{2}", dateArray[1], dateArray[0], dateArray[2]);
                                }
                            }

                            log.Date = sTemp[1].Trim();

                            // Pads a single-digit day, then a single-digit month: "5.3.yyyy"
                            // becomes "05.3.yyyy" because position 1 is '.', then "05.03.yyyy"
                            // because position 4 is '.'.
                            if (log.Date.Length > 1 && log.Date.Substring(1, 1) == ".")
                            {
                                log.Date = "0" + log.Date;
                            }

                            if (log.Date.Length > 4 && log.Date.Substring(4, 1) == ".")
                            {
                                log.Date = log.Date.Substring(0, 3) + "0" + log.Date.Substring(3, log.Date.Length - 3);
                            }

                            LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }
                    }

                    if (s.Contains("<030"))
                    {
                        string[] sTemp = s.Split('|');

                        if (sTemp.Length > 1)
                        {
                            // Leading zeros are removed, e.g. "0042" gives "42"; an all-zero field
                            // becomes empty.
                            log.Batch = sTemp[1].Trim().TrimStart('0').Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogWriter.LogTracer.WriteMessage("Charge: " + log.Batch, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }
                    }

                    if (s.Contains("<035"))
                    {
                        string[] sTemp = s.Split('|');

                        if (sTemp.Length > 1)
                        {
                            // Same trimming as the batch; an empty result is later set to "0" by
                            // GetDataErrors.
                            log.TotalBatches = sTemp[1].Trim().TrimStart('0').Replace(Environment.NewLine, string.Empty);
                            LogWriter.LogWriter.LogTracer.WriteMessage("Gesamtcharge: " + log.TotalBatches, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }
                    }

                }

                //Konvertierung prüfen
                if (log.Content.Substring(log.Content.IndexOf("<081"), log.Content.IndexOf("<082") - log.Content.IndexOf("<081")).Contains("+"))
                {
                    // Reached when the text between "<081" and "<082" contains '+'. If either
                    // marker is missing or they are out of order, the Substring above throws and
                    // the catch wraps the error.
                    log.IsTextConverted = true;
                    // ConvertedContent holds the transformed text, while Content stays raw for the
                    // later checks in GetDataErrors.
                    log.ConvertedContent = ProfiTextTransLibrary.TransformText(log.Content);
                    //Programmname ebenfalls konvertieren (Sonderzeichen wie Pfeile)
                    log.Program = ProfiTextTransLibrary.TransformText(log.Program);
                    LogWriter.LogWriter.LogTracer.WriteMessage("Programm (konvertiert): " + log.Program, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                }

            }
            catch (Exception exc)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(exc.Message, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Error);
                // Only the message is carried over, with a "ProfiClassicError" prefix.
                // GetProfiClassLogInfo passes this exception on unchanged.
                throw new Exception("ProfiClassicError " + exc.Message);
            }

            return log;
        }

        /// <summary>
        /// Liest Informationen aus einem Datenprotokoll aus
        /// </summary>
        /// <param name="log"></param>
        /// <returns></returns>
        private ProfiClassLog GetLogData(ProfiClassLog log)
        {
            try
            {
                // Reads header fields by line index, then splits the content at dash separators to
                // find the end time and program type, then the total batch count and, for STR/DES,
                // the error code. It ends with the text conversion.
                LogWriter.LogWriter.LogTracer.WriteMessage("Datenprotokoll der PRofiklasse wird verarbeitet", System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                //Protokolldatei nach Zeilen trennen
                string lineProgram = string.Empty;

                // Line indices are positional: 1 is the device name, 4 the program, 5 the raw
                // program line, 6 the date and 7 the start time. Other lines are used only by the
                // section parsing further down.
                string[] lines = log.Content.Split('\r');
                for (int i = 0; i <= lines.Length - 1; i++)
                {
                    string s = lines[i];
                    s = s.TrimStart('\n');

                    if (i == 1)
                    {
                        log.DeviceName = s.Replace("DORRIVAN", string.Empty).Trim();
                        LogWriter.LogWriter.LogTracer.WriteMessage("Gerät: " + log.DeviceName, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                    }

                    if (i == 4)
                    {
                        if (s.Contains(":"))
                        {
                            string[] sTemp = s.Split(':');
                            if (sTemp.Length > 1)
                            {
                                // Only the text between the first and second ':' is used, so a
                                // program name that contains ':' is cut at that colon.
                                log.Program = sTemp[1].Trim();
                                LogWriter.LogWriter.LogTracer.WriteMessage("Programm: " + log.Program, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                            }

                        }
                    }

                    if (i == 5)
                    {
                        //Gespeichertes Programm nicht zwangsläufig in Zeile 5 im Protokoll (ggf. ein- oder mehrzeilig)
                        lineProgram = s;
                    }

                    if (i == 6)
                    {
                        string[] sTemp = s.Split(':');

                        if (sTemp.Length > 1)
                        {
                            // The date is the part after the first ':' with all spaces removed.
                            // The zero padding that follows is the same as in the graphic parser.
                            log.Date = sTemp[1].Trim().Replace(Environment.NewLine, string.Empty).Replace(" ", string.Empty);

                            if (log.Date.Length > 1 && log.Date.Substring(1, 1) == ".")
                            {
                                log.Date = "0" + log.Date;
                            }

                            if (log.Date.Length > 4 && log.Date.Substring(4, 1) == ".")
                            {
                                log.Date = log.Date.Substring(0, 3) + "0" + log.Date.Substring(3, log.Date.Length - 3);
                            }

                            LogWriter.LogWriter.LogTracer.WriteMessage("Datum: " + log.Date, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                        }

                    }

                    if (i == 7)
                    {
                        string[] sTemp = s.Split(':');

                        //Startzeit nur bei WASCH und DESINFEKTION geschrieben, nicht bei STERILISATION (S/T-Chargen und B-Programm)

                        if (sTemp.Length == 4)
                        {
                            // For example "Start: 08:15:30 x" splits into four parts and gives
                            // "08:15:30". The last part needs at least two characters, or
                            // Substring throws into the catch. Other colon counts leave StartTime
                            // unchanged.
                            string a = sTemp[1].Trim();
                            string b = sTemp[2].Trim();
                            string c = sTemp[3].Trim().Substring(0, 2);
                            log.StartTime = string.Format("{0}:{1}:{2}",a,b, c);
                        }
                    }
                }

                // Both flags start false and are set only when an end time is found in the
                // expected section.
                log.IsRealProgram = false;
                log.IsBprogram = false;

                string[] logPartArray;

                if (log.Content.StartsWith("+---"))
                {
                    // The separator depends on whether the content starts with "+---". With
                    // RemoveEmptyEntries, the part count identifies the layout: five parts use
                    // section 3, six parts use section 4, and any other count leaves EndTime and
                    // both flags unchanged.
                    logPartArray = log.Content.Split(new string[] { "+---------------------------------------" }, StringSplitOptions.RemoveEmptyEntries);
                }
                else
                {
                    logPartArray = log.Content.Split(new string[] { "---------------------------------------" }, StringSplitOptions.RemoveEmptyEntries);
                }

                //Endezeit wird häufig bei den S/T-Chargenprotokollen nicht sauber geschrieben (keine "Endezeit" im Protokoll)
                //Protokoll muss explizit aufgeteilt werden

                if (logPartArray.Length == 5)
                {
                    // The section is split on Environment.NewLine, and its sixth line (index 5)
                    // holds the end time, parsed the same way as the start time.
                    string[] sTempArray = logPartArray[3].Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                    if (sTempArray.Length >= 6)
                    {
                        string[] sTemp = sTempArray[5].Split(':');

                        if (sTemp.Length == 4)
                        {
                            //Endezeit ist bisher immer 4. Zeile nach ":" (s.o)
                            string a = sTemp[1].Trim();
                            string b = sTemp[2].Trim();
                            string c = sTemp[3].Trim().Substring(0, 2);
                            log.EndTime = string.Format("{0}:{1}:{2}", a, b, c);

                            log.IsRealProgram = ProgramTypeChecker.IsRealProgramTypeFromLogContent(sTempArray);
                            if (log.IsRealProgram)
                            {
                                log.IsBprogram = ProgramTypeChecker.IsBprogramFromProgramName(log.Program, lineProgram, false);
                            }
                        }
                    }
                }
                else if (logPartArray.Length == 6)
                {
                    string[] sTempArray = logPartArray[4].Trim().Split(new string[] { Environment.NewLine }, StringSplitOptions.None);

                    if (sTempArray.Length > 5)
                    {
                        string[] sTemp = null;

                        // A section of exactly six or seven lines selects index 5 or 6. Eight or
                        // more lines leave sTemp null, so no end time is set.
                        if (sTempArray.Length == 6)
                        {
                            sTemp = sTempArray[5].Split(':');
                        }
                        else if (sTempArray.Length == 7)
                        {
                            sTemp = sTempArray[6].Split(':');
                        }

                        if (sTemp != null && sTemp.Length == 4)
                        {
                            //Endezeit ist bisher immer 4. Zeile nach ":" (s.o)
                            string a = sTemp[1].Trim();
                            string b = sTemp[2].Trim();
                            string c = sTemp[3].Trim().Substring(0, 2);
                            log.EndTime = string.Format("{0}:{1}:{2}",a,b, c);
                            
                            log.IsRealProgram = ProgramTypeChecker.IsRealProgramTypeFromLogContent(sTempArray);
                            if (log.IsRealProgram)
                            {
                                log.IsBprogram = ProgramTypeChecker.IsBprogramFromProgramName(log.Program, lineProgram, false);
                            }
                        }
                    }
                }

                // The total comes from the text after the last "---": dashes and line breaks are
                // removed, then the rest is split on spaces. For example, a trailer "---\r\n0123
                // abc" gives "0123 abc" and then "0123". If there is no "---" at all, LastIndexOf
                // returns -1 and Substring throws into the catch.
                string chargencountTrail = log.Content.Substring(log.Content.LastIndexOf("---"), log.Content.Length - log.Content.LastIndexOf("---")).Replace("-", string.Empty).Replace(Environment.NewLine, string.Empty).Trim();
                string[] digitsonly = chargencountTrail.Split(' ');

                if (digitsonly.Length > 1)
                {
                    log.TotalBatches = digitsonly[0];
                    LogWriter.LogWriter.LogTracer.WriteMessage("Gesamtchargen: " + log.TotalBatches, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                }
                else
                {
                    // A single token or an empty trailer gives "ERROR", which GetDataErrors later
                    // replaces with "0".
                    log.TotalBatches = "ERROR";
                }

                // Only STR and DES logs get an error code; for other extensions ErrorCode stays
                // the empty string set by the caller.
                switch (log.FileExtension.ToLower())
                {
                    case "str":
                    case "des":
                        log.ErrorCode = GetErrorFromLogContent(log);
                        break;
                }

                //Konvertierte Texte hinzufügen
                if (log.Content.Contains("+---"))
                {
                    // Any "+---" in the content marks the text as converted. The error code and
                    // program name go through the same transform, so they match ConvertedContent.
                    log.IsTextConverted = true;
                    log.ConvertedContent = ProfiTextTransLibrary.TransformText(log.Content);
                    log.ErrorCode = ProfiTextTransLibrary.TransformText(log.ErrorCode);
                    //Programmname ebenfalls konvertieren (Sonderzeichen wie Pfeile)
                    log.Program = ProfiTextTransLibrary.TransformText(log.Program);
                    LogWriter.LogWriter.LogTracer.WriteMessage("Programm (konvertiert): " + log.Program, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
                }


            }
            catch (Exception exc)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(exc.Message, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Error);
                // Same wrapping as the graphic parser, here with the prefix "ProfClassError".
                throw new Exception("ProfClassError " + exc.Message);
            }
            return log;
        }

        /// <summary>
        /// Finds the fourth line that holds a run of 21 dashes and returns the second line after
        /// it, trimmed and with colons removed. For example, "Code: 12" gives "Code 12".
        /// </summary>
        private string GetErrorFromLogContent(ProfiClassLog log)
        {
            string error = string.Empty;
            int logLineCount = 0;
            string[] lines = log.Content.Split('\r');
            int lineStart = 0;

            //Alle Zeilen durchsuchen
            for (int i = 0; i <= lines.Length - 1; i++)
            {
                string s = lines[i];
                s = s.TrimStart('\n');

                //Textzeilenbereich (T-Chargen) suchen
                if (s.Contains("---------------------"))
                {
                    // Each separator line raises the count, and the loop breaks on the line that
                    // brings it to four; lineStart is that separator line itself.
                    logLineCount += 1;
                }

                //Nicht weitermachen wenn T-Chargendaten auslesen
                if (logLineCount < 4)
                {
                    continue;
                }
                else
                {
                    // With fewer than four separators, lineStart stays 0 and the first lines of
                    // the file are read instead.
                    if (logLineCount == 4)
                    {
                        lineStart = i;
                        break;
                    }
                }
            }

            List<string> logSelected = new List<string>();

            for (int i = lineStart; i <= lines.Length - 1; i++)
            {
                string s = lines[i];
                s = s.TrimStart('\n');
                // The separator becomes logSelected[0], so index 2 is two lines below it.
                logSelected.Add(s);

                // Stops after four collected lines; if fewer than four remain, the result stays
                // empty. The extension switch repeats the caller's STR/DES filter, so any other
                // extension returns empty.
                if (logSelected.Count == 4)
                {
                    switch (log.FileExtension.ToLower())
                    {
                        case "str":
                        case "des":
                            error = logSelected[2].Trim().Replace(":", string.Empty);
                            break;
                        default:
                            break;
                    }

                    break;
                }
            }

            return error;
        }

        /// <summary>
        /// Read all Logdata and returns a string
        /// </summary>
        /// <param name="file"></param>
        /// <returns></returns>
        private string ReadLogContentFromFile(FileInfo file)
        {
            // file.ToString() puts the file path into the trace message.
            LogWriter.LogWriter.LogTracer.WriteMessage("Inhalt der Protokolldatei wird eingelesen " + file.ToString(), System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Verbose);
            try
            {
                // The length is read before opening the file; a missing file throws here and lands
                // in the catch.
                int length = (int)file.Length;
                string content = string.Empty;

                //Read logfile informations
                using (FileStream fs = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader streamReader = new StreamReader(fs, Encoding.GetEncoding(1252)))
                {
                    // The stream is opened with FileShare.ReadWrite, so a file another process
                    // still holds open for writing can be read. The text is decoded with Windows
                    // code page 1252 and all NUL characters are removed.
                    content = streamReader.ReadToEnd().Replace('\0'.ToString(), string.Empty);

                    streamReader.Close();
                    fs.Close();
                }

                // An empty file gives string.Empty, which has no '-', so the caller returns after
                // setting only the file fields.
                return length > 0 ? content : string.Empty;
            }
            catch (Exception exc)
            {
                LogWriter.LogWriter.LogTracer.WriteMessage(exc.Message, System.Reflection.MethodBase.GetCurrentMethod().Module.Name, System.Reflection.MethodBase.GetCurrentMethod().Name, (int)Dorrivan.LogAnalyzer.Contracts.Interfaces.DorrivanLoggingLevelEnum.Error);
                // Read errors are not thrown. The error is logged and this marker string is
                // returned as the content.
                return "EINLESEFEHLER";
            }
        }

        /// <summary>
        /// Encodes the text to code page 1252 bytes and decodes those bytes as UTF-8. This restores
        /// characters when UTF-8 bytes were earlier read as 1252; byte sequences that are not valid
        /// UTF-8 become replacement characters.
        /// </summary>
        private static string ConvertUtf8String(string utf8String)
        {
            var bytes = Encoding.GetEncoding(1252).GetBytes(utf8String);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
