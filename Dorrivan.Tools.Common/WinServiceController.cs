/*
 * Wraps the Windows service control manager for one service whose name is fixed at construction.
 * The constructor checks that name against the installed services and clears it when there is no
 * match, and every other method treats the cleared name as a missing service. CanStart and CanStop
 * report the state as a three-valued bool. Start and Stop change the state, poll once a second
 * until the target state is reached, and return integer codes instead of throwing. Each query
 * opens its own ServiceController and disposes it when the method ends.
 */
using System;
using System.Linq;
using Dorrivan.Services.CommonInterfaces;
using System.ServiceProcess;
using System.Reflection;

namespace Dorrivan.Tools.Common
{
    public class WinServiceController
    {
        //https://msdn.microsoft.com/de-de/library/system.serviceprocess.servicecontroller(v=vs.110).aspx

        // User benötigt die ReadRights (bei Fehlen wird ValidServiceName false)

        // https://msdn.microsoft.com/de-de/library/system.serviceprocess.servicecontroller.validservicename(v=vs.110).aspx

        private readonly string _serviceName;

        /// <summary>
        /// Stays null when the object passed to the constructor does not implement
        /// ILoggingServiceCommon, and Start then logs nothing.
        /// </summary>
        private ILoggingServiceCommon _loggingService;

        public WinServiceController(Object loggingService, string serviceName)
        {
            this._loggingService = loggingService as ILoggingServiceCommon;
            this._serviceName = serviceName;
            // The name test is an exact, case-sensitive comparison of ServiceName, so a display
            // name or a differently cased name leaves _serviceName null.
            ServiceController[] services = ServiceController.GetServices();

            var windowsService = services.Where(o => o.ServiceName == _serviceName);
            // Any() runs the query here, before the loop below disposes the controllers that
            // GetServices returned.
            if (!windowsService.Any())
            {
                _serviceName = null;
            }
            foreach (ServiceController service in services)
                service.Dispose();
        }

        public bool? CanStart()
        {

            try
            {
                // Returns true only for Stopped; an unknown service or any other state, such as
                // StartPending or Paused, gives false, and a query that throws gives null.
                if (_serviceName == null)
                    return false;
                using ServiceController myService = new ServiceController(_serviceName);
                // Refresh makes Status read the current state from the service control manager.
                myService.Refresh();

                if (myService.Status == ServiceControllerStatus.Stopped)
                    return true;

                return false;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public bool IsServiceExist()
        {
            return _serviceName != null;
        }

        public bool? CanStop()
        {

            // Mirrors CanStart: true only while Running, false for an unknown service or any other
            // state, and null when the query throws.
            try
            {
                if (_serviceName == null)
                    return false;

                using ServiceController myService = new ServiceController(_serviceName);
                myService.Refresh();

                if (myService.Status == ServiceControllerStatus.Running)
                    return true;

                return false;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Return codes: 0 when running, -1 when an exception occurs, -2 when the service was not
        /// found at construction, -3 when it was not stopped beforehand, and -4 when it is not
        /// running after the wait.
        /// </summary>
        public int Start()
        {
            try
            {

                // https://msdn.microsoft.com/de-de/library/system.serviceprocess.servicecontroller(v=vs.110).aspx

                if (_serviceName == null)
                {
                    if (_loggingService != null)
                        _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " _serviceName is NULL");
                    return -2;
                }
                using ServiceController myService = new ServiceController(_serviceName);
                if (myService.Status != ServiceControllerStatus.Stopped)
                {
                    if (_loggingService != null)
                        _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " Status != ServiceControllerStatus.Stopped");
                    return -3;
                }
                int cnt = 0;
                myService.Start();
                // Start only sends the request, so the loop polls; with cnt > 10 it gives up after
                // the eleventh one-second sleep, about eleven seconds in, and the service may
                // still be starting.
                while (myService.Status != ServiceControllerStatus.Running)
                {
                    System.Threading.Thread.Sleep(1000);
                    myService.Refresh();
                    cnt++;

                    if (cnt > 10)
                    {
                        if (_loggingService != null)
                            _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " Timeout (10 sec)");
                        return -4;
                    }

                }

                return 0;
            }
            catch (Exception ex)
            {
                if (_loggingService != null)
                    _loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Uses the same codes as Start, with Running and Stopped swapped; unlike Start, it logs to
        /// the logger passed in here, not the one given to the constructor.
        /// </summary>
        public int Stop(ILoggingServiceCommon loggingService)
        {
            try
            {
                if (_serviceName == null)
                {
                    if (loggingService != null)
                        loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " _serviceName is NULL");
                    return -2;
                }

                using ServiceController myService = new ServiceController(_serviceName);
                if (myService.Status != ServiceControllerStatus.Running)
                {
                    if (loggingService != null)
                        loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " Status != ServiceControllerStatus.Running");
                    return -3;
                }
                int cnt = 0;
                myService.Stop();
                while (myService.Status != ServiceControllerStatus.Stopped)
                {
                    System.Threading.Thread.Sleep(1000);
                    myService.Refresh();
                    cnt++;

                    if (cnt > 10)
                    {
                        if (loggingService != null)
                            loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " Timeout (10 sec)");
                        return -4;
                    }

                }

                return 0;
            }
            catch (Exception ex)
            {
                if (loggingService != null)
                    loggingService.Warn(GetType(), MethodInfo.GetCurrentMethod().Name + " " + ex.Message);
                return -1;
            }
        }
    }
}
