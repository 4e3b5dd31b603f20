/*
 * Checks and changes the state of one Windows service whose name is given at construction. The
 * constructor looks that name up among the installed services and clears it when nothing matches.
 * Every other method tests that field first, so a missing service gives false or -2 rather than an
 * exception. CanStart and CanStop give null on any exception. Start and Stop return 0 on success,
 * -1 on an exception, -2 for a missing service, -3 for the wrong starting state and -4 on timeout.
 * Each call opens and disposes its own ServiceController.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace InstHelper
{
    public class WinServiceController
    {
        private readonly string _serviceName;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="serviceName">Angabe des Service-Names (bitte auf Groß- und Kleinschreibung achten)</param>
        public WinServiceController(string serviceName)
        {
            _serviceName = serviceName;
            // The == match is ordinal and case-sensitive: asking for "spooler" when the service is
            // listed as "Spooler" leaves _serviceName null, and the instance then acts as if no
            // such service existed.
            if (!ServiceController.GetServices().Where(o => o.ServiceName == _serviceName).Any()) _serviceName = null;
        }

        public bool? CanStart()
        {
            try
            {
                if (_serviceName == null) return false;
                using var sc = new ServiceController(_serviceName);
                sc.Refresh();
                // Refresh just before this test makes the answer reflect the current state; only
                // Stopped counts as startable, so a service in StartPending or Paused gives false.
                if (sc.Status == ServiceControllerStatus.Stopped)
                    return true;
                return false;
            }
            catch (Exception)
            {
                return null;  // Fehler!
            }
        }

        /// <summary>
        /// prüft ob der Service gestoppt werden kann:
        /// TRUE wenn der Status "running" ist
        /// FALSE wenn der Status abweicht
        /// NULL im Falle einer Exception
        /// </summary>
        /// <returns></returns>
        public bool? CanStop()
        {
            try
            {
                if (_serviceName == null) return false;
                using var sc = new ServiceController(_serviceName);
                sc.Refresh();
                if (sc.Status == ServiceControllerStatus.Running)
                    return true;
                return false;
            }
            catch (Exception)
            {
                return null;  // Fehler!
            }
        }

        public bool IsServiceExist()
        {
            return _serviceName != null;
        }
        
        public int Start()
        {
            try
            {
                if (_serviceName == null) return -2;
                using var sc = new ServiceController(_serviceName);
                if (sc.Status != ServiceControllerStatus.Stopped) return -3;
                var waitForStartCycles = 0;
                sc.Start();
                while (sc.Status != ServiceControllerStatus.Running)
                {
                    Thread.Sleep(1000);
                    sc.Refresh();
                    waitForStartCycles++;
                    // The status is polled once a second: after the eleventh one-second wait the
                    // counter reaches 11 and -4 is returned, so the caller gives up after about 11
                    // s even though the service may still finish starting afterwards.
                    if (waitForStartCycles > 10) return -4;
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public int Stop()
        {
            try
            {
                if (_serviceName == null) return -2;
                using var sc = new ServiceController(_serviceName);
                if (sc.Status != ServiceControllerStatus.Running) return -3;
                var waitForStopCycles = 0;
                sc.Stop();
                while (sc.Status != ServiceControllerStatus.Stopped)
                {
                    Thread.Sleep(1000);
                    sc.Refresh();
                    waitForStopCycles++;
                    if (waitForStopCycles > 10) return -4;
                }
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }
    }
}
