/*
 * Queries the local machine's network setup through WMI and the Ping class. It lists the MAC and
 * IPv4 addresses of adapters that have IP enabled, checks whether a string is a dotted-quad
 * address, and pings a host. Every method catches its own exceptions and signals failure through
 * its return value: null for the address and validation methods, a nonzero code for ping. Callers
 * therefore never see an exception, but they must check for null or a nonzero result.
 */
using System;
using System.Management;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.NetworkInformation;

namespace Dorrivan.Tools.Common
{
    public class Net
    {
        //http://books.google.de/books?id=iOd_z7L2lwIC&pg=PA296&lpg=PA296&dq=c%23+get+cpu+mac+ip+address&source=bl&ots=bkUHa5C3iZ&sig=ACfU3U2mc65TPAib0HcXKzvjRvX9NQaN0w&hl=de&sa=X&ved=2ahUKEwj03fzfooTmAhVOsKQKHXokBWwQ6AEwB3oECAkQAQ#v=onepage&q=c%23%20get%20cpu%20mac%20ip%20address&f=false

        /// <summary>
        /// Liefert das Array der MAC-Adressen, falls die Nw-Karte aktiv ist.
        /// (http://books.google.de/books?id=iOd_z7L2lwIC&pg=PA296&lpg=PA296&dq=c%23+get+cpu+mac+ip+address&source=bl&ots=bkUHa5C3iZ&sig=ACfU3U2mc65TPAib0HcXKzvjRvX9NQaN0w&hl=de&sa=X&ved=2ahUKEwj03fzfooTmAhVOsKQKHXokBWwQ6AEwB3oECAkQAQ#v=onepage&q=c%23%20get%20cpu%20mac%20ip%20address&f=false)
        /// </summary>
        public static string[] GetMacAdresses()
        {
            try
            {
                // Both address methods query Win32_NetworkAdapterConfiguration restricted to
                // IPEnabled = 1, so adapters without an IP binding contribute nothing.
                List<string> liste = new List<string>();
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration where IPEnabled = 1");
                using ManagementObjectCollection objects = searcher.Get();
                foreach (ManagementObject obj in objects)
                {
                    // An adapter can report no MAC address; such null values are skipped rather
                    // than added as empty strings.
                    object val = obj["MacAddress"];

                    if (val != null)
                        liste.Add(val.ToString());
                }

                // Callers get null, not an empty array, when no adapter matched, which is the same
                // result as when the WMI query fails.
                if (liste.Count == 0)
                    return null;

                // Sorting gives the same order on every call, whatever order WMI enumerates the
                // adapters in.
                liste.Sort();
                return liste.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }


        /// <summary>
        /// Returns true or false for the pattern match, and null only if matching throws, for
        /// example for a null ip, which Regex.IsMatch rejects.
        /// </summary>
        public static bool? IsGueltigerIpAddrString(string ip)
        {
            try
            {
                return Regex.IsMatch(ip, @"^\b((25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)\.){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9][0-9]?)$\b");
            }
            catch (Exception)
            {
                return null;
            }
        }


        //https://stackoverflow.com/questions/6803073/get-local-ip-address#:~:text=C%23%20Code%20to%20Get%20Public%20IP%20Address%3A%201,socket.GetLocalEndPoint%20...%205%20return%20endPoint.Address.ToString%28%29%3B%20
        //Falsch: 'Dns.GetHostEntry(Dns.GetHostName()).AddressList' wg Server mit USB-HW-Key
        // code.msdn.microsoft.com/How-to-get-Server-IP-42afe1f5/SourceCode?fileId=83860&pathId=1582580301 MIT WMI






        /// <summary>
        /// Liefert die IP-Adressen (max. 2 bei einer NwKarte - Anwendung wg WMI-Prop "DNSEnabled")
        /// </summary>
        /// <returns></returns>
        public static string[] GetIpAdresses()
        {
            // http://code.msdn.microsoft.com/How-to-get-Server-IP-42afe1f5/sourcecode?fileId=83860&pathId=1582580301
            // Falsch: Dns.GetHostEntry liefert mit Dongle-Key IP-Adressen 169.254.
            try
            {
                List<string> liste = new List<string>();
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("select * from Win32_NetworkAdapterConfiguration where IPEnabled = 1");

                // Anzahl IP-Adressen pr Karte max. 2

                using ManagementObjectCollection objects = searcher.Get();

                foreach (ManagementObject obj in objects)
                {
                    // The IPAddress property holds every address bound to the adapter, IPv4 and
                    // IPv6 alike.
                    string[] s = (string[])obj["IPAddress"];
                    foreach (string val in s)
                    {
                        //ignore this case: https://stackoverflow.com/questions/38804992/ipaddress-tryparse-overshadowed-by-a-validation-algorithm-which-ignore-octets-w
                        IPAddress ip;
                        // Only strings that parse as IPv4 are kept, so IPv6 entries such as fe80::
                        // link-local addresses are dropped.
                        if (IPAddress.TryParse(val, out ip) && ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            liste.Add(val);
                        }

                    }
                }

                if (liste.Count == 0)
                    return null;


                liste.Sort();
                return liste.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Ping-Node
        /// </summary>
        /// <param name="hostOrIpAddr"></param>
        /// <returns>e.g. 0 pingable</returns>
        public static int PingHost(string hostOrIpAddr, int timeoutMillisec)
        {
            try
            {
                using Ping pingSender = new Ping();

                // Send blocks the calling thread for up to timeoutMillisec milliseconds.
                PingReply reply = pingSender.Send(hostOrIpAddr, timeoutMillisec);
                if (reply == null)
                    return -2;

                // A non-success status is returned as its IPStatus number. Together with the other
                // branches, 0 means reachable, -2 means no reply object and -1 means Send threw,
                // for example for a host name that cannot be resolved.
                if (reply.Status != IPStatus.Success)
                    return (int)reply.Status;
               

                pingSender.Dispose();
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Convenience overload with a fixed timeout of 3000 ms.
        /// </summary>
        public static int PingHost(string hostOrIpAddr)
        {
            return PingHost(hostOrIpAddr, 3000);
        }

    }


}
