/*
 * Reports facts about the running Windows session: the current user's name and built-in role
 * memberships, whether that user is an administrator, and the OS version mapped to EWinOS along
 * with its service-pack text. OpSystemConditionsOk combines GetOS and GetSP to test the machine
 * against a caller-supplied list of allowed systems with optional service-pack requirements. Each
 * method that can fail catches its own exceptions. The ref string parameters carry an error
 * message or extra info back, and a null or EWinOS.Error return marks failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;

namespace Dorrivan.Tools.Common
{
    //http://library.msdn.microsoft.com/en-us/library/system.environment.osversion.aspx

    //  switchen  wie bei System.Environment.OSVersion
    //  https://msdn.microsoft.com/en-us/library/ms724833(v=vs.85).aspx

    public class WinOS
    {
        /// <summary>
        /// Ordered by release. Error and Unknown are what GetOS returns when reading the version
        /// throws or the version is not in its table.
        /// </summary>
        public enum EWinOS
        {
            Error = -1,
            Unknown = 0,
            Win98 = 1,
            WinME = 2,
            WinNT4 = 3,
            Win2000 = 4,
            WinXP = 5,
            Win2003 = 6,
            WinVista = 7,
            Win7 = 8,
            Win8 = 9,
            Win8_1 = 10
        }

        ///https://msdn.microsoft.com/en-us/library/26thfadc(v=vs.110).aspx
        public static string[] GetCurrentUserRoles(ref string userName, ref string result)
        {
            try
            {
                // http://stackoverflow.com/questions/31076763/determine-whether-the-domain-and-user-name-are-the-same-as-those-in-windowsident
                // http://stackoverflow.com/questions/17314043/how-to-check-which-windows-identity-i-am-running-under
                /// https://msdn.microsoft.com/en-us/library/windows/desktop/ms538189(v=vs.85).aspx
                /// Flags	Type	Flag field indicating special characteristics of the access token.
                /// TOKEN_ELEVATION_TYPE.TokenElevationTypeFull indicates a full token with no privileges removed or groups disabled.
                /// It is a member of the Administrators group, and the application is being run with full administrative rights.

                // Attention
                // OS: Win7 x64 Us_ser (non Admin)
                // VS2013 started Release  with main(cmdline) is non Admin runAs Administrator

                using WindowsIdentity wi = WindowsIdentity.GetCurrent();

                if (wi == null)
                    throw new Exception("System.Security.Principal.WindowsIdentity.GetCurrent() returned NULL");

                // userName is written before the roles are built, so the caller keeps it even if a
                // later step throws; result is written only on failure.
                userName = wi.Name;

                WindowsPrincipal principal = new WindowsPrincipal(wi);

                // http://stackoverflow.com/questions/1300345/how-to-get-all-windows-user-groups-in-an-array-in-net

                Array roleNames = Enum.GetValues(typeof(WindowsBuiltInRole));
                // Produces one entry per WindowsBuiltInRole value, combining the role name with
                // the membership check, e.g. "Administrator (True)" or "Guest (False)".
                var l = roleNames.Cast<object>().Select(roleName => new { roleName = roleName, s = roleName.ToString() }).
                Select(k => k.s + " (" + principal.IsInRole((WindowsBuiltInRole)k.roleName) + ")")
                .ToList();
                if (l.Any())
                    return l.ToArray();
                return null;
            }
            catch(Exception ex)
            {
                // On any failure the message goes to result, and userName keeps whatever it held,
                // which may already be the user's name.
                result = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Returns true or false for membership of the current identity in the built-in
        /// Administrators role, or null with the message in result if the identity cannot be read.
        /// </summary>
        public static bool? IsAnAdministrator(ref string result)
        {
            try
            {
                using WindowsIdentity wi = WindowsIdentity.GetCurrent();

                if (wi == null)
                    throw new Exception("System.Security.Principal.WindowsIdentity.GetCurrent() returned NULL");

                WindowsPrincipal principal = new WindowsPrincipal(wi);

                return principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (Exception ex)
            {
                result = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Vergleicht das OS mit den gelieferenden Daten ggf. mit dem SP-Level
        /// Wenn der SP-Level == leer wird nicht getestet
        /// </summary>
        /// <param name="opSystems"></param>
        /// <returns></returns>
        public static bool? OpSystemConditionsOk(params KeyValuePair<EWinOS, string>[] opSystems)
        {
            try
            {
                // A null array means no restriction. Calling with no arguments passes an empty
                // array instead, which matches nothing and yields false.
                if (opSystems == null)
                    return true;

                string info = string.Empty;
                // If GetOS returns Unknown or Error, the check passes only when the caller listed
                // that value as a key.
                EWinOS cos = GetOS(ref info);

                var eOpSys = opSystems.Where(o => o.Key == cos);
                if (!eOpSys.Any())
                    return false;

                // When the same OS appears in several pairs, only the first pair's service-pack
                // requirement is used.
                var first = eOpSys.First();

                // A null or empty value accepts any service-pack level of that OS.
                if (string.IsNullOrEmpty(first.Value))
                    return true;

                string cosp = GetSP();
                if (string.IsNullOrEmpty(cosp))
                    return false;

                // This is a case-sensitive substring test: a requirement of "Service Pack 1"
                // passes when the reported text contains "Service Pack 1".
                return cosp.Contains(first.Value);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Maps the Major.Minor of Environment.OSVersion to EWinOS, e.g. 6.1 gives Win7 and 5.1
        /// gives WinXP. info is written only for Unknown and Error, so on a match it keeps the
        /// caller's value.
        /// </summary>
        public static EWinOS GetOS(ref string info)
        {
            try
            {
                Version vs = Environment.OSVersion.Version;

                //keine Uebung in Lookup-Tabelle, deshalb Dinge wie SwitchByType(lambda,k) unterlassen -
                //koennte anderen Entwickler im Programmcode 1..n Stellen evtl ueberfordern etc
                // Info ist also eher Debug helper

                if (vs.Major == 4 && vs.Minor == 10)
                {
                    return EWinOS.Win98;
                }
                if (vs.Major == 4 && vs.Minor == 90)
                {
                    return EWinOS.WinME;
                }
                if (vs.Major == 4 && vs.Minor == 0)
                {
                    return EWinOS.WinNT4;
                }
                if (vs.Major == 5 && vs.Minor == 0)
                {
                    return EWinOS.Win2000;
                }
                if (vs.Major == 5 && vs.Minor == 1)
                {
                    return EWinOS.WinXP;
                }

                if (vs.Major == 5 && vs.Minor == 2)
                {
                    return EWinOS.Win2003;
                }

                if (vs.Major == 6 && vs.Minor == 0)
                {
                    return EWinOS.WinVista;
                }

                if (vs.Major == 6 && vs.Minor == 1)
                {
                    return EWinOS.Win7;
                }

                if (vs.Major == 6 && vs.Minor == 2)
                {
                    return EWinOS.Win8;
                }

                if (vs.Major == 6 && vs.Minor == 3)
                {
                    return EWinOS.Win8_1;
                }

                // Any version pair not in the table, such as 10.0, is reported as Unknown with
                // info set to "10.0".
                info = vs.Major + "." + vs.Minor;
                return EWinOS.Unknown;
            }
            catch (Exception ex)
            {
                // Reading the version threw; info carries the message with the prefix "Error: ".
                info = "Error: " + ex.Message;
                return EWinOS.Error;
            }
        }

        /// <summary>
        /// Returns the raw service-pack text from Environment.OSVersion, which OpSystemConditionsOk
        /// searches for the required substring.
        /// </summary>
        public static string GetSP()
        {
            return Environment.OSVersion.ServicePack;
        }
    }
}
