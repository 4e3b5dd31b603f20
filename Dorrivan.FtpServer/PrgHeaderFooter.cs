/*
 * Collects the header and footer text of a program record, either appended piece by piece through
 * AddData or read line by line from a file by LoadFromFile, which routes each line by the tags it
 * contains. IsHeaderComplete looks for "<130", records the device flag and sets Program from
 * "<015". IsFooterComplete clears Program once "<301" appears. Values are pulled out by
 * GetHeaderFooterValue, which cuts from a tag to the next "<" and keeps the text after the first
 * "|". Failures are logged and turned into false, null or -1 results.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Dorrivan.Services.CommonInterfaces;

namespace Dorrivan.FtpServer
{
    public class PrgHeaderFooter: Base
    {
        /// <summary>
        /// Both start as null; AddData appends with +=, and in C# null plus a string gives that
        /// string, so the first append needs no special case.
        /// </summary>
        private string _contentHeader, _contentFooter;
        /// <summary>
        /// Stays null until IsHeaderComplete finds "MELAtherm" in the "&lt;010" value; the shown
        /// code only ever sets it to true.
        /// </summary>
        private bool? _melaThermDevice;
        private string _program;
        private readonly ILoggingServiceCommon _loggingService;

        public PrgHeaderFooter(ILoggingServiceCommon ls)
        {
            _loggingService = ls;
        }

        public bool IsHeaderComplete()
        {
            try
            {
                if (string.IsNullOrEmpty(_contentHeader))
                {
                    return false;
                }

                // "<130" is the last entry in HeaderIDs, so its presence marks the header as
                // complete; each successful call sets Program again.
                if (_contentHeader.IndexOf("<130", StringComparison.Ordinal) >= 0)
                {
                    // The HasValue test limits the lookup to calls made before the flag is set. If
                    // the lookup fails and returns null, ?. yields null and null >= 0 is false, so
                    // the flag stays unset.
                    if (!_melaThermDevice.HasValue && GetHeaderFooterValue("<010")?.IndexOf("MELAtherm", StringComparison.Ordinal) >= 0)
                    {
                        _melaThermDevice = true;
                    }

                    Program = GetHeaderFooterValue("<015");

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return false;
            }
        }

        public bool? IsFooterComplete()
        {
            try
            {
                if (string.IsNullOrEmpty(_contentFooter))
                {
                    return false;
                }
                // "<301" is the last entry in FooterIDs; finding it ends the program, so Program
                // is cleared, which also runs the setter's NotifyPropertyChanged call.
                var result = _contentFooter.IndexOf("<301", StringComparison.Ordinal);
                if (result >= 0)
                {
                    Program = null;
                }

                _loggingService.Info(GetType(), MethodBase.GetCurrentMethod().Name + " IndexOf('<301') = " + result);

                return result >= 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        public bool HasFooter()
        {
            try
            {
                if (string.IsNullOrEmpty(_contentFooter))
                {
                    return false;
                }
                // Only checks the stored footer; CheckForFooter is the method that replaces it.
                return _contentFooter.IndexOf("<135", StringComparison.Ordinal) >= 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return false;
            }
        }

        public Int32 ProgramResult()
        {
            try
            {
                // Reads from the footer (header = false). A stored "<140 Result | 1 <240" gives
                // "1".
                var footerResult = GetHeaderFooterValue("<140", false, true);

                if (string.IsNullOrEmpty(footerResult))
                {
                    throw new Exception("<140 not found!");
                }

                // "1" is tested first, so a value such as "10" maps to 0. Results: 0 for a value
                // with "1", 1 for one with "0" only, and -1 when the tag is missing or neither
                // digit appears.
                if (footerResult.Contains("1"))
                {
                    return 0; // OK
                }
                else if (footerResult.Contains("0"))
                {
                    return 1; // Error
                }
                else
                {
                    throw new Exception("'Program result ...' not identified");
                }
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public bool CheckForFooter(string s)
        {
            try
            {
                // Replaces rather than appends, so any earlier footer text is dropped. A null s
                // throws, is logged, and returns false.
                if (s.IndexOf("<135", StringComparison.Ordinal) >= 0)
                {
                    _contentFooter = s;
                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return false;
            }
        }

        public bool? IsPrgStateTrocknung(string s)
        {
            try
            {
                // Only a "T1T" within the first 50 characters counts, so the marker has to sit
                // near the start of the string. A null s gives null.
                var index = s.IndexOf("T1T", StringComparison.Ordinal);
                return (index >= 0 && index<50);
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        public bool? IsPrgInValidierung(string s)
        {
            try
            {
                var index = s.IndexOf("V01", StringComparison.Ordinal);
                return (index >= 0) && index < 50;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Tags are matched as substrings anywhere in a line. LoadFromFile tests HeaderIDs first,
        /// so a line that holds tags from both lists goes to the header.
        /// </summary>
        private static readonly  string[] HeaderIDs = {"<000", "<!00", "<005", "<010", "<015", "<018", "<020", "<022", "<024", "<025", "<030", "<035", "<065", "<080", "<081", "<082", "<083", "<084", "<085", "<090", "<095", "<100", "<105", "<110", "<115", "<120", "<130"};
        private static readonly  string[] FooterIDs = { "<135", "<140", "<240", "<245", "<250", "<255", "<260", "<262", "<264", "<266", "<268", "<270", "<285", "<290", "<291", "<300", "<301" };

        public string Program
        {
            get { return _program; }
            set
            {
                _program = value;
                // NotifyPropertyChanged comes from Base and runs on every assignment, including
                // when the value is unchanged.
                NotifyPropertyChanged(m => Program);
            }
        }

        private string GetHeaderFooterValue(string lineId, bool header = true, bool returnOnlyValueString = true)
        {
            try
            {
                var stringToAnalyse = header ? _contentHeader : _contentFooter;

                // A missing tag gives -1, and the Substring call below then throws, so the catch
                // returns null.
                var startPos = stringToAnalyse.IndexOf(lineId, StringComparison.Ordinal);


                // The search starts past the 4-character tag so it does not find the tag's own
                // "<". If no later "<" exists, the length is negative and the result is null.
                var position = stringToAnalyse.IndexOf("<", startPos + 4, StringComparison.Ordinal);

                // Example: "<005 Name | a.prg <010 ..." with startPos 0 cuts "<005 Name | a.prg ".
                string tmpString = stringToAnalyse.Substring(startPos, position - startPos);

                if (returnOnlyValueString)
                {
                    int posPipe = tmpString.IndexOf("|", StringComparison.Ordinal);

                    // With no "|", posPipe is -1 and the whole trimmed slice is returned. With the
                    // example above the result is "a.prg".
                    return tmpString.Substring(posPipe + 1).Trim();
                }

                return tmpString;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }
        }

        public string GetFileName()
        {
            try
            {
                // This also runs IsHeaderComplete's side effects, so Program and the device flag
                // are updated as well.
                if (!IsHeaderComplete())
                {
                    _loggingService.Warn(GetType(), MethodBase.GetCurrentMethod().Name + " IsHeaderComplete() returned FALSE");
                    return null;
                }

                return GetHeaderFooterValue("<005");
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return null;
            }

        }

        public bool? IsMelaThermDevice()
        {
            return _melaThermDevice;
        }


        public int AddData(bool header, string s)
        {
            try
            {
                if (header)
                {
                    _contentHeader += s;
                }
                else
                {
                    _contentFooter += s;
                }
                // 0 means appended; -1 comes only from an exception.
                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public int LoadFromFile(string pathPrgFile)
        {
            try
            {
                using (var fs = new FileStream(pathPrgFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (var sr = new StreamReader(fs))
                {
                    while (!sr.EndOfStream)
                    {
                        var line = sr.ReadLine();

                        // Lines with no tag from either list are dropped, and all header and
                        // footer lines are concatenated without separators.
                        if (HeaderIDs.Where(o => line.IndexOf(o) >= 0).Any())
                        {
                            AddData(true, line);
                        }
                        else if (FooterIDs.Where(o => line.IndexOf(o) >= 0).Any())
                        {
                            AddData(false, line);
                        }
                    }
                }
                // 0 means the file was read; -1 comes from any open or read failure, which is
                // logged.
                return 0;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public int AnalyseHeaderData(string newData)
        {
            try
            {
                // The header counts as started only once "<000" is stored.
                if (string.IsNullOrEmpty(_contentHeader) || _contentHeader.IndexOf("<000") < 0)
                {
                    // 1 means the data begins with "<000" and can start the header; 2 means the
                    // header has not started and this data cannot start it.
                    return newData.IndexOf("<000") == 0 ? 1 : 2;
                }

                // 3 means the header has started and the data carries a known header tag, 4 means
                // it carries none, and -1 means an error such as null input.
                return HeaderIDs.Where(o => newData.IndexOf(o) >= 0).Any() ? 3 : 4;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        public int AnalyseFooterData(string newData,ref string fd)
        {
            try
            {
                // The footer counts as started only once "<135" is stored.
                if (string.IsNullOrEmpty(_contentFooter) || _contentFooter.IndexOf("<135") < 0)
                {
                    var i = newData.IndexOf("<135");

                    if (i == 0)
                    {
                        fd = newData;
                        return 1;
                    }

                    if (i > 0)
                    {
                        // Text before the tag is cut off. For example, "xx<135 ..." gives i = 2
                        // and fd = "<135 ...". fd is left unchanged when 2, 3 or 4 is returned.
                        fd = newData.Substring(i);
                        return 1;
                    }

                    return 2;
                }

                // The codes match AnalyseHeaderData: 3 means a known footer tag is present, 4
                // means none is, and 2 means the footer has not started and no "<135" was found.
                return FooterIDs.Where(o => newData.IndexOf(o) >= 0).Any() ? 3 : 4;
            }
            catch (Exception ex)
            {
                _loggingService.Error(GetType(), MethodBase.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

    }
}
