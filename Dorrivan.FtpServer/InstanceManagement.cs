using System;
using System.Reflection;
using System.Threading;
using Dorrivan.Services.CommonInterfaces;

 namespace Dorrivan.FtpServer
{
  public class InstanceManagement
   {
      private static Mutex mutex;

      public static void Clear()
      {
          try
          {
              if (mutex != null)
              {
                  mutex.Close();
                  mutex = null;
              }
          }
          catch
          {
              // ignored
          }

      }

      public static bool? IsAnotherInstanceRunning(ILoggingServiceCommon loggingService,bool globalMutex)
      {
          try
          {
              if (mutex != null)
              {
                  return false;
              }

              var guid = Assembly.GetEntryAssembly().ManifestModule.Name;

              if (globalMutex)
              {
                  guid = @"Global\" + guid;
              }

              try
              {
                  mutex=Mutex.OpenExisting(guid);

	              //As we could open the mutex already another instance is alive
                  mutex.Close();
                  mutex = null;
              }
              catch (UnauthorizedAccessException)
              {

	              //As the end-user can't see the mutex this means another instance is alive
              }
              catch (WaitHandleCannotBeOpenedException)
              {
                  //If the mutex does not exist another instance is not alive ... 
                  //And now we've created the mutex
                  mutex = new Mutex(true, guid);

                  //We've opened the mutex and could create the new one - so there is no other instance alive

                  return false;
              }
              catch (Exception)
              {
                  return false;
              }


              //Opening the mutex worked - another instance is alive
              return true;
          }
          catch (Exception ex)
          {
              loggingService?.Error(typeof(InstanceManagement), MethodBase.GetCurrentMethod().Name + " " + ex.Message);

              return null;
          }
      }
  }
}
