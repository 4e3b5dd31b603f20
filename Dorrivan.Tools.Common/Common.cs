/*
 * Static helpers for the tools: they read the system volume serial, the entry assembly version and
 * typed appSettings values, probe a web service URL, create folders, check an IP string, copy
 * property values between objects by reflection, and find, start and kill processes by name. Most
 * of them catch their own exceptions and report the outcome as an int code, a nullable bool or
 * null instead of throwing. ExistWebService wraps ServiceExists. Every StartProcess overload ends
 * in the three-argument one, which polls IsProcessRunning(string, ref int). KillProcess uses the
 * overload that returns the found Process objects. The timed checks poll every 500 ms, so a
 * timeout of N seconds allows 2·N checks.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Linq.Expressions;
using System.Linq;
using System.Configuration;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Collections;
using System.Text.RegularExpressions;
using System.Net;

namespace Dorrivan.Tools.Common
{


    /// <summary>
    /// 
    /// http://msdn.microsoft.com/en-us/library/aa364993(v=vs.85).aspx
    /// 
    /// </summary>
    public class Common
    {
        /// <summary>
        /// P/Invoke declaration of the Win32 volume query; both StringBuilders must be given with
        /// their capacities as buffer sizes, and the serial, component length and flags come back
        /// through the ref parameters.
        /// </summary>
        [DllImport("kernel32.dll")]
        static extern long GetVolumeInformation(
            string PathName,
            StringBuilder VolumeNameBuffer,
            UInt32 VolumeNameSize,
            ref UInt32 VolumeSerialNumber,
            ref UInt32 MaximumComponentLength,
            ref UInt32 FileSystemFlags,
            StringBuilder FileSystemNameBuffer,
            UInt32 FileSystemNameSize);

        /// <summary>
        /// Gibt per WinAPI die Seriennummer des Volume (der Platte) zurück auf der sich das OS befindet.<BR></BR>
        /// Achtung: es wird hier nicht die physische/logische Seriennummer der HD zurueckgellifert sondern pseudo erzeugt zur Windows-Install
        /// (C:\Windows[System32] liegt auf C:) und einmalig bei der 1.Windows Installation erzeugt wird; 
        /// (es handelt sich um die Struktur HANDLE nach: VolumeSerialNumber[out] A pointer to a variable that receives the volume serial number)[
        /// </summary>
        /// <returns>Gibt die Seriennummer zurück. Im Fehlerfall NULL</returns>
        public static string GetSystemVolumeSerial()
        {
            try
            {
                // Starts at 0 and is formatted as it stands after the call, so a call that leaves
                // it unset yields "0".
                UInt32 serNum = 0;
                UInt32 maxCompLen = 0;
                StringBuilder VolLabel = new StringBuilder(256);
                UInt32 VolFlags = 0;
                StringBuilder FSName = new StringBuilder(256);

                // ex.: c:\
                // Official documentation states that the strings of the root of the volume, such as "C:\" for drive C, or "\\MyServer\MyShare\" for a UNC Name. 
                // This means that the string must end with a backslash character - so why worry about it?
                // Either case - (given as environment variable) with or w/o ":" ends with a backslash;

                string wDir = Environment.GetEnvironmentVariable("windir", EnvironmentVariableTarget.Machine);
                // Without the machine-level windir variable there is no drive to query, and the
                // method returns an empty string rather than null.
                if (string.IsNullOrEmpty(wDir))
                    return string.Empty;
                // Keeps only the drive letter and forms a volume root with a trailing backslash,
                // e.g. "C:\Windows" becomes "C:\", the form the API expects.
                wDir = wDir[0] + ":\\";
                long dwresult = GetVolumeInformation(
                    wDir,
                    VolLabel,
                    (uint)VolLabel.Capacity,
                    ref serNum,
                    ref maxCompLen,
                    ref VolFlags,
                    FSName,
                    (uint)FSName.Capacity);

                // The unsigned serial becomes a decimal string, e.g. a serial of 305419896 gives
                // "305419896".
                return Convert.ToString(serNum);

            }
            catch
            {
                return null;
            }

        }



        /// <summary>
        /// Liefert die Versionsinfo des Entry-Assemblies z.B. 1.0.2318.26559
        /// </summary>
        /// <returns></returns>
        public static string GetEntryAssemblyVersionInfo()
        {
            try
            {
                // GetEntryAssembly can return null, for example when called from unmanaged code;
                // the following dereference then throws and the method returns null.
                Assembly a = Assembly.GetEntryAssembly();

                return a.GetName().Version.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// http://stackoverflow.com/questions/3555248/void-propertyof-show-a-has-been-deprecated-use-getmethodinfo-instead-wo
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="TReturn"></typeparam>
        /// <param name="expression"></param>
        /// <returns></returns>
        public static string GetPropertyName<T, TReturn>(Expression<Func<T, TReturn>> expression)
        {
            try
            {
                // Only a plain member access qualifies, as in x => x.Name, which gives "Name". A
                // method call, or a value-type property wrapped in a conversion node (int property
                // with TReturn object), fails the cast and yields null.
                MemberExpression body = (MemberExpression)expression.Body;
                return body.Member.Name;
            }
            catch(Exception )
            {
                return null;
            }
        }


        /// <summary>
        /// Vergleich zweier Bytearrays
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="a2"></param>
        /// <returns></returns>
        public static bool ByteArrayCompare(byte[] a1, byte[] a2)
        {
            // http://stackoverflow.com/questions/43289/comparing-two-byte-arrays-in-net
            IStructuralEquatable eqa1 = a1;
            // Compares length and then each element with default equality. a1 must not be null,
            // since the call is made on it and no exception is caught here.
            return eqa1.Equals(a2, StructuralComparisons.StructuralEqualityComparer);
        }

        /// <summary>
        /// returns value of given appsettings.config
        /// </summary>
        /// <param name="appSettingsKey"></param>
        /// <returns></returns>
        public static object GetAppConfigValue(string appSettingsKey, Type t)
        {
            try
            {
                // Rereads appSettings from the config file on each call, so values edited while
                // the program runs are picked up.
                ConfigurationManager.RefreshSection("appSettings");

                string s = ConfigurationManager.AppSettings[appSettingsKey];
                if (s == null)
                    return null;

                object o = null;

                // Only these types are handled: bool, string, int?, int, Encoding and enums. Any
                // other type throws and, like a missing key or an unparsable value, ends as null,
                // so callers cannot tell these cases apart.
                if (t == typeof(Boolean))
                {
                    o = Convert.ToBoolean(s);
                }
                else if (t == typeof(string))
                {
                    return s;
                }
                else if (t == typeof(int?))
                {
                    // For int? the text "null" in any letter case gives null; any other text must
                    // parse as an int, or the result is null via the catch.
                    if (s.ToUpper() == "NULL")
                        o = null;
                    else
                        o = Convert.ToInt32(s);
                }
                else if (t == typeof(int))
                {
                    o = Convert.ToInt32(s);
                }
                else if (t == typeof(System.Text.Encoding))
                {
                    // The encoding names are matched case-sensitively; any other name, including
                    // "utf8", gives null.
                    switch (s)
                    {
                        case "UTF8":
                            o = new System.Text.UTF8Encoding();
                            break;
                        case "ASCII":
                            o = new System.Text.ASCIIEncoding();
                            break;
                        default:
                            o = null;
                            break;
                    }
                }
                else
                {
                    // A BaseType of System.Enum identifies an enum type. Enum.Parse accepts a
                    // member name (case-sensitive) or a numeric string.
                    if (t.BaseType == typeof(System.Enum))
                    {
                        return Enum.Parse(t, s);
                    }

                    throw new Exception("nicht berücksichtigter Typ");
                }


                return o;
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Prüft ob der url eines .NET-WebServices existiert. Im Fehlerfall wird Exception geworfen, die enthält das Http-Timeout.
        /// </summary>
        /// <param name="url"></param>
        /// <param name="throwExceptions"></param>
        /// <param name="info">HTTP-Timeout bzw. Statuscodes</param>
        /// <returns></returns>
        public static bool ServiceExists(string url, bool throwExceptions, WebProxy proxy, out string info)
        {
            try
            {
                // info is set first because an out parameter must be assigned on every path. The
                // proxy note written next is replaced by the error text if the request fails.
                info = string.Empty;
                HttpWebRequest request = WebRequest.Create(url) as HttpWebRequest;

                if (request == null)
                    throw new Exception("WebRequest konnte nicht erzeugt werden");


                //  http://www.codeproject.com/Articles/40566/HttpWebRequest-with-Proxy-WebRequest-with-Dynamic
                if (proxy != null)
                {
                    request.Proxy = proxy;
                    info = " Proxy is used (" + proxy.Address + ")";
                }
                else
                {
                    info = " Proxy is not used";
                }




                // 30000 ms, so an unreachable host fails with a WebException after about 30
                // seconds.
                request.Timeout = 30000;
                // GetResponse itself throws a WebException for error statuses such as 404 or 500.
                // A success status other than 200, for example 204, reaches the check below and is
                // reported through the general catch.
                using (HttpWebResponse response = request.GetResponse() as HttpWebResponse)
                {
                    if (response != null && response.StatusCode != HttpStatusCode.OK)
                        throw new Exception("Error locating web service");
                }
            }
            catch (WebException wex)
            {
                // Both catch blocks build the same text from the URL and the full exception. With
                // throwExceptions the text becomes the message of a new exception that carries the
                // original as its inner exception; otherwise false is returned.
                info = string.Format("Error testing connection to web service at \"{0}\":\r\n{1}", url, wex);
                if (throwExceptions)
                {
                    throw new Exception(info, wex);
                }
                return false;
            }
            catch (Exception ex)
            {
                info = string.Format("Error testing connection to web service at \"{0}\":\r\n{1}", url, ex);
                if (throwExceptions)
                {
                    throw new Exception(info, ex);
                }
                return false;
            }

            // true is reached only after a 200 OK response.
            return true;
        }


        /// <summary>
        /// Prüft ob der angegebene WS existiert. Hier wird der Fehler "nur" gemeldet.
        /// </summary>
        /// <param name="wsUrl"></param>
        /// <param name="proxy"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static int ExistWebService(string wsUrl, WebProxy proxy, out string result)
        {
            try
            {
                // Because throwExceptions is true, a failure arrives as an exception: result then
                // holds the wrapped message with URL and error text, and the code is -1. Success
                // gives 0.
                bool b = Common.ServiceExists(wsUrl, true, proxy, out result);
                if (b)
                    return 0;
                return 1;
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return -1;
            }

        }


        /// <summary>
        /// Erzeugt beim 1.ten start Unterverzeichnis (und gibt 0 zurück) zurück; 
        /// falls es bereits existiert wird 1 zurückgegeben.
        /// Wurde das Existenz des UVZ schon im Vorfeld überprüft würde eine 1 im Falle dieser Fkt bedeuten
        /// dass der Pfad noch nicht erzeugt wurde. 
        /// Im Falle eines Fehler wird negatives Ergebnis geliefert.
        /// </summary>
        /// <param name="baseFolder"></param>
        /// <param name="newSubFolder"></param>
        /// <returns></returns>
        public static int CreateSubFolder(string baseFolder, string newSubFolder)
        {
            try
            {
                // If newSubFolder is an absolute path, Path.Combine returns it unchanged, so the
                // base folder is ignored. A null argument throws and gives -1.
                string p = Path.Combine(baseFolder, newSubFolder);
                // Only empty base and subfolder names produce an empty path, which gives -2.
                if (string.IsNullOrEmpty(p))
                    return -2;

                if (Directory.Exists(p))
                {
                    return 1;
                }

                Directory.CreateDirectory(p);
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }


        /// <summary>
        /// Ueberprüft auf existenz und erzeugt ggf den neuen Unterordner.
        /// </summary>
        /// <param name="path">Pfad des neuen Unterordners (kann absoluter Pfad sein)</param>
        public static int CreateDir(string path)
        {
            try
            {
                // Both branches return 0, so callers cannot tell an existing folder from a new
                // one; -1 covers invalid paths and missing rights.
                if (Directory.Exists(path))
                {
                    return 0;
                }
                else
                {
                    Directory.CreateDirectory(path);
                    return 0;
                }
            }
            catch
            {
                return -1;
            }
        }
        /// <summary>
        /// Liefert != 0 wenn der Prozess noch läuft; 0 sonst
        /// </summary>
        /// <param name="strProcName"></param>
        /// <returns></returns>
        ///
        public static int IsProcessFinished(string strProcName, int timeoutSec)
        {
            // Half-second polls: timeoutSec 3 allows 6 checks over about 3 seconds, and timeoutSec
            // 0 makes no check and returns 1 at once.
            int time = timeoutSec * 2;
            int getCount = 0;

            for (int i = 0; i < time; i++)
            {
                System.Threading.Thread.Sleep(500);

                int b = IsProcessRunning(strProcName, ref getCount);
                // Any code other than 0 counts as finished here, so "not running" (1), a lookup
                // error (-1) and "not supported" (-2) all give 0. Still running after the last
                // check gives 1.
                if (b != 0)
                    return 0;
            }
            return 1;
        }

       
        public static bool IsProcessRunning(string strProcName, ref Process[] ps)
        {
            try
            {
                // Keeps the last backslash-separated segment and drops ".EXE" after upper-casing,
                // e.g. "C:\Tools\App.exe" becomes "APP". Every occurrence of ".EXE" is removed,
                // not only a trailing one.
                string[] se = strProcName.Split(@"\".ToCharArray());
                int count = se.Length;
                if (count < 1)
                    throw new Exception("Split() failed");

                string processName = se[count - 1];

                processName = processName.ToUpper();
                processName = processName.Replace(".EXE", string.Empty);

                // ps is handed back through ref so KillProcess can act on exactly these Process
                // objects.
                ps = Process.GetProcessesByName(processName);

                if (ps == null || ps.GetLength(0) == 0)
                {
                    // no process found
                    return false;
                }
                else
                {
                    // one or more process(es) found
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        public static int KillProcess(string procName)
        {
            Process[] ps = null;
            try
            {
                // Nothing running still counts as success and returns 0.
                if (Common.IsProcessRunning(procName, ref ps))
                {
                    foreach (var psLaufend in ps)
                    {
                        psLaufend.Kill();
                        // Waits until each process has exited before moving to the next, with no
                        // time limit. An exception, for example when access is denied, stops the
                        // loop and returns -1, leaving later processes untouched.
                        while (!psLaufend.WaitForExit(500))
                        {
                            System.Threading.Thread.Sleep(100);
                        }
                    }
                }

                return 0;
            }
            catch
            {
                return -1;
            }
        }


        //(http://www.codeproject.com/KB/DotNET/Is_Process_Running.aspx?msg=3588639#xx3588639xx)
        /// <summary>
        /// Prüft, ob Prozess. strProcess läuft.
        /// </summary>
        /// <param name="strProcName">(ohne .exe)</param>
        /// <returns> = 0 läuft = 1 läuft nicht = -1 Fehler beim Feststellen
        /// = -2 NotSupported</returns>
        public static int IsProcessRunning(string strProcName, ref int cnt)
        {
            try
            {
                // Unlike the Process[] overload, this one removes only ".EXE" and strips no folder
                // part, so it expects a bare name such as "App" or "App.exe".
                strProcName = strProcName.ToUpper();
                strProcName = strProcName.Replace(".EXE", "");
                cnt = 0;
                Process[] ps = Process.GetProcessesByName(strProcName);
                if (ps.GetLength(0) == 0)
                {
                    // no process found
                    return 1;
                }
                else
                {
                    // one or more process(es) found
                    cnt = ps.GetLength(0);
                    // cnt holds the number of matching processes only when 0 is returned; on every
                    // other result it stays 0.
                    return 0;
                }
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
        /// Mirror image of IsProcessFinished: it returns 0 as soon as a check reports the process
        /// running. After timeoutSec·2 checks without a hit it returns 1, and errors count as not
        /// running.
        /// </summary>
        public static int IsProcessRunning(string strProcName, int timeoutSec)
        {
            int time = timeoutSec * 2;
            int getCount = 0;

            for (int i = 0; i < time; i++)
            {
                // The sleep comes before each check, so the first check happens after 500 ms.
                System.Threading.Thread.Sleep(500);

                int b = IsProcessRunning(strProcName, ref getCount);
                if (b == 0)
                    return 0;
            }
            return 1;
        }


        public static int StartProcess(string path)
        {
            return StartProcess(path, string.Empty);
        }

        public static int StartProcess(string path, string arguments)
        {
            return StartProcess(false, path, arguments);
        }

        public static bool? IsGueltigerIpAddrString(string ip)
        {
            try
            {
                // Accepts exactly four dot-separated decimal octets from 0 to 255. One to three
                // digits are allowed, so "010" passes, while "256" or an appended port such as
                // ":21" fails. A null argument throws inside Regex and returns null.
                return Regex.IsMatch(ip, @"^\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$\b");
            }
            catch (Exception)
            {
                return null;
            }
        }



        /// <summary>
        /// Copies values from the source object onto the destination's properties of the same name.
        /// Nested objects and arrays are copied into new or existing instances, not shared. Returns
        /// 1 for a null source, 0 when done, and -1 on any exception (including a null destObj);
        /// properties handled before the failure stay copied.
        /// </summary>
        public static int CloneObjectPropertyValues(object sourceObject, object destObj)
        {
            try
            {
                if (sourceObject == null)
                    return 1;

                Type targetType = sourceObject.GetType();
                Type destType = destObj.GetType();


                PropertyInfo[] sourcePIS = targetType.GetProperties();
                PropertyInfo[] destPIS = destType.GetProperties();


                foreach (PropertyInfo sourcePi in sourcePIS)
                {
                    // For each readable source property, the inner loop takes the first writable
                    // destination property with the same name. Each branch ends with break, so at
                    // most one property is set per source property, and only the first matching
                    // branch applies.
                    if (!sourcePi.CanRead)
                        continue;

                    foreach (PropertyInfo destPi in destPIS)
                    {

                        if (!destPi.CanWrite || destPi.Name != sourcePi.Name)
                            continue;


                        var tl = sourcePi.GetValue(sourceObject, null);
                        var tlClone = destPi.GetValue(destObj, null);


                        //http://stackoverflow.com/questions/2361443/how-to-check-if-a-system-type-object-is-an-enum
                        // -------------------------------------
                        if (sourcePi.PropertyType.IsEnum)
                        {

                            // Enums, die nullable sind, parsen
                            //http://stackoverflow.com/questions/9434628/how-can-i-change-a-string-to-a-nullable-enum
                            if (destPi.PropertyType.IsGenericType
                                && destPi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>)
                                )
                            {
                                Type underlying = Nullable.GetUnderlyingType(destPi.PropertyType);
                                // Enums are converted by name through ToString, so the destination
                                // may be a different enum type whose member names match, e.g.
                                // Color.Red onto OtherColor.Red. A name missing there throws and
                                // gives -1.
                                var obj = Enum.Parse(underlying, tl.ToString());
                                destPi.SetValue(destObj, obj, null);
                                break;
                            }
                            // alle anderen  eums (nicht nullable)
                            else
                            {
                                var obj = Enum.Parse(destPi.PropertyType, tl.ToString());
                                destPi.SetValue(destObj, obj, null);
                                break;
                            }
                        }




                        // -------------------------------------
                        if (sourcePi.PropertyType == typeof(string))
                        {
                            // Strings are immutable, so assigning the reference is enough.
                            destPi.SetValue(destObj, tl, null);
                            break;
                        }

                        // -------------------------------------
                        // (arrays hoeheren ordnung kann es noch geben; naechstes mal)
                        if (sourcePi.PropertyType == typeof(Object))
                        {

                            // http://stackoverflow.com/questions/2564990/how-to-copy-the-value-from-one-property-to-another-using-reflection-in-c-sharp
                            // Die Property Object kann Object[n] haben wie z.B. MProcData woraus das hier resultiert
                            // hier wird 1 Object an ein anderes geschickt 
                            //
                            // Symptom: im Aufrufcode schlug das casten mit Exceptionmeldung "Object does not match target type."
                            // vergebens fehl

                            destPi.SetValue(destObj, tl, null);
                            break;
                        }


                        // Arrays: the destination's existing array is reused if its first
                        // dimension has the source's length; otherwise a new array of the
                        // destination element type is created. A null source array sets the
                        // destination to null.
                        if (sourcePi.PropertyType.IsArray)
                        {
                            if (tl != null)
                            {
                                Array tla = (Array)tl;

                                if (tlClone == null)
                                    tlClone = Array.CreateInstance(destPi.PropertyType.GetElementType(), tla.GetLength(0));
                                else
                                {
                                    Array tempArr = (Array)tlClone;
                                    if (tempArr.GetLength(0) != tla.GetLength(0))
                                    {
                                        tlClone = Array.CreateInstance(destPi.PropertyType.GetElementType(), tla.GetLength(0));
                                    }
                                }

                                Array tlaClone = (Array)tlClone;



                                int z = 0;
                                int cnt = tla.GetLength(0);
                                for (z = 0; z < cnt; z++)
                                {
                                    // Null source elements are skipped, so a reused destination
                                    // array keeps whatever it held at those positions.
                                    if (tla.GetValue(z) != null)
                                    {
                                        //https://stackoverflow.com/questions/8689116/cant-set-a-string-within-an-array-due-to-a-wrong-setvalue-type
                                        Type e = destPi.PropertyType.GetElementType();
                                        Object o = null;

                                        // Strings and value-type elements are assigned directly.
                                        // Other element types need a parameterless constructor,
                                        // because a fresh instance is created and then filled by
                                        // the recursive call below.
                                        if (e != null && (e.Name == "String" || e.IsValueType))
                                        {
                                            tlaClone.SetValue(tla.GetValue(z), z);
                                        }
                                        else
                                        {
                                            o = Activator.CreateInstance(e);
                                            tlaClone.SetValue(o, z);
                                        }


                                        Object slocal = tlaClone.GetValue(z);

                                        if (slocal == null)
                                        {
                                            slocal = Activator.CreateInstance(tla.GetValue(z).GetType());
                                            slocal = tla.GetValue(z);
                                            tlaClone.SetValue(slocal, z);
                                        }

                                        CloneObjectPropertyValues(tla.GetValue(z), tlaClone.GetValue(z));

                                    }
                                }


                                // The array is written back even when it was reused, so a new
                                // array created above replaces the old one.
                                destPi.SetValue(destObj, tlClone, null);
                                break;
                            }
                            else
                            {
                                destPi.SetValue(destObj, null, null);
                                break;
                            }
                        }

                        // -------------------------------------
                        if (!sourcePi.PropertyType.IsValueType && !sourcePi.PropertyType.IsGenericType)
                        {
                            if (tl != null)
                            {
                                if (tlClone == null)
                                    tlClone = Activator.CreateInstance(destPi.PropertyType);

                                CloneObjectPropertyValues(tl, tlClone);
                                destPi.SetValue(destObj, tlClone, null);
                                break;
                            }
                            else
                            {
                                destPi.SetValue(destObj, null, null);
                                break;
                            }

                        }



                        //-----------------------------------

                        // http://stackoverflow.com/questions/457676/nullable-types-checking-for-null
                        // Nullable Types abändern und dabei a) Nullables auf Nullables setzen und b) Nullable->TP obiges
                        // sonst

                        if (tl != null)
                        {

                            // Nullable
                            if (destPi.PropertyType.IsGenericType && destPi.PropertyType.GetGenericTypeDefinition() == typeof(Nullable<>))
                            {
                                Type underlying = Nullable.GetUnderlyingType(destPi.PropertyType);

                                //Nullable<Enum>
                                if (underlying.IsEnum)
                                {
                                    var obj = Enum.Parse(underlying, tl.ToString());
                                    destPi.SetValue(destObj, obj, null);
                                    break;
                                }

                                //Bisherige Behandlung
                                else
                                {
                                    destPi.SetValue(destObj, tl, null);
                                    break;
                                }


                            }


                            //bisherige Behandlung
                            else
                            {

                                destPi.SetValue(destObj, tl, null);
                                break;
                            }

                        }


                        // -----------
                        else
                        {
                            destPi.SetValue(destObj, null, null);
                            break;
                        }

                    }
                }


                return 0;
            }
            catch (Exception)
            {
                return -1;
            }

        }


        public static int StartProcess(bool sysProcess, string path, string arguments)
        {
            // The current directory is saved before the try, so the finally block can restore it
            // on every return and exception.
            string curDir = Directory.GetCurrentDirectory();

            try
            {
                int waitCycles = 0;

                // p is the bare program name that the poll below looks up, e.g. "C:\Tools\App.exe"
                // gives "App".
                string p = Path.GetFileNameWithoutExtension(path);
                string d = Path.GetDirectoryName(path);

                //Bei "Systemprogrammstart" wird der SearchPath verwendet; ob
                //es eine BLP ist kann mit dieser Fkt nicht geprüft werden;
                if (!sysProcess && String.IsNullOrEmpty(d))
                {
                    return -3;
                }

                // falls sysProcess == true wird eh aus Suchpfaden geladen; 
                if (!sysProcess)
                {
                    if (Directory.Exists(d))
                    {
                        // GetFullPath resolves against the current directory, so it has to run
                        // before the change. "bin\App.exe" from "C:\X" becomes "C:\X\bin\App.exe";
                        // after switching to bin it would resolve to "...\bin\bin\App.exe".
                        path = Path.GetFullPath(path);
                        // The started program inherits this directory as its working directory.
                        Directory.SetCurrentDirectory(d);
                    }
                    else
                    {
                        return -4;
                    }
                }


                Process ps = Process.Start(path, arguments);

                // Process.Start returns null when no new process was started, which gives -5.
                if (ps == null)
                {
                    if (!sysProcess)
                    {
                        Directory.SetCurrentDirectory(curDir);
                    }
                    return -5;
                }

                int cnt = 0;
                int r = 0;
                do
                {
                    // The check is by name only, so an instance of the same program that was
                    // already running also counts as started.
                    r = Common.IsProcessRunning(p, ref cnt);
                    if (r == 0)
                        break;
                    System.Threading.Thread.Sleep(500);



                    // The loop makes up to 11 checks with a 500 ms pause after each: waitCycles
                    // counts 0 to 10, and after the eleventh miss it reaches 11 and the method
                    // returns -6.
                    waitCycles++;

                } while (waitCycles <= 10);

                if (waitCycles > 10) //d.h. nach ca. 5sec wurde der Prozeß nicht als laufend gefunden
                {
                    return -6;
                }




                return 0;
            }
            catch
            {
                // An exception from Process.Start, for example for a missing file, gives -1; the
                // finally block still restores the directory.
                return -1;
            }
            finally
            {
                if (!sysProcess)
                {
                    Directory.SetCurrentDirectory(curDir);
                }
            }

        }
    }
}
