/*
 * Starts a Windows service by name unless it is already running, optionally waiting until it
 * reports Running.
 */
using System;
using System.ServiceProcess;
using Serilog;

namespace ConfigurationApp.Utilities
{
   public interface IServiceHelpers
   {
      void StartService(string serviceName, bool wait, TimeSpan timeout);
   }

   public class ServiceHelpers : IServiceHelpers
   {
      public void StartService(string serviceName, bool wait, TimeSpan timeout)
      {
         using (var service = new ServiceController(serviceName))
         {
            // A service that is starting or paused isn't Running, so Start is still called for it.
            if (service.Status == ServiceControllerStatus.Running)
            {
               return;
            }
            Log.Information("Starting service {serviceName}", serviceName);
            service.Start();
            if (wait)
            {
               // Throws a timeout exception if Running isn't reached in time. When wait is false,
               // the timeout is unused, which is why the tests expect TimeSpan.Zero.
               service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
         }
      }
   }
}
