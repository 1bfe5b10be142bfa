/*
 * Stops a Windows service and makes sure its host process is gone. StopService reads the process
 * id first, asks the service to stop, waits up to WaitProcessKillByService for the Stopped state,
 * and then waits that long again. It then hands the id to WaitForProcessToEndOrKill, which polls
 * for the process and kills it once its time runs out.
 */
using SELDANOR.Logger;
using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using SELDANOR.Common;
using SELDANOR.WindowsServices;

namespace SELDANOR.Deploy.Calralia
{
    class WindowsServicesHelper
    {
        /// <summary>
        /// One minute, used both as the status wait and as the fixed pause after it, so a normal
        /// stop takes at least a minute plus the process wait.
        /// </summary>
        public static readonly TimeSpan WaitProcessKillByService = new TimeSpan(0, 1, 0);

        public static void StopService(string serviceName)
        {
            ServiceCommunicator serviceCommunicator = new ServiceCommunicator(serviceName);

            Log.Info("Stopping service...");

            // Read before stopping, while the service still reports its process.
            int processId = Convert.ToInt32(ServiceCommunicator.GetProcessIdByServiceName(serviceName));

            serviceCommunicator.StopService();
            serviceCommunicator.Controller.WaitForStatus(ServiceControllerStatus.Stopped, WaitProcessKillByService);

            var status = serviceCommunicator.GetStatus();

            // If the status is not Stopped after the wait, it throws rather than killing the
            // process.
            if (status != ServiceControllerStatus.Stopped)
            {
                throw new HandledException("Unable to stop service {0}.", serviceName);
            }

            Console.WriteLine("Waiting for process to exit...");
            Thread.Sleep(WaitProcessKillByService);
            Console.WriteLine("Done waiting.");

            if (processId > 0)
            {
                Log.Info("Identified service {0} running under process {1}", serviceName, processId);

                // Called with the same minute, so the whole stop can take about three minutes
                // before a kill.
                WaitForProcessToEndOrKill(processId, WaitProcessKillByService);
            }

            Log.Info("Service stopped.");
        }

        public static void WaitForProcessToEndOrKill(int processId, TimeSpan waitTime)
        {
            if (processId == 0)
            {
                return;
            }

            Log.Info("Killing process {0}...", processId);

            DateTime timeStart = DateTime.Now;

            while (true)
            {

                // Looks the process up by id on each pass; once it is gone the loop ends.
                var process = Process.GetProcesses().Where(el => el.Id == processId).FirstOrDefault();

                if (process == null)
                {
                    break;
                }

                // With a one-minute limit this is reached after about 120 polls of 500 ms. Kill
                // errors are logged and printed, and the loop ends either way.
                if (DateTime.Now.Subtract(timeStart) >= waitTime)
                {
                    try
                    {
                        process.Kill();

                    }
                    catch (Exception e)
                    {
                        Log.Error(e);
                        Console.WriteLine(e.Message);
                    }
                    
                    // Join on the current thread with a timeout cannot complete early, so it acts
                    // as a timed wait.
                    Thread.CurrentThread.Join(100);
                    break;
                }

                Thread.CurrentThread.Join(500);
            }

            Thread.CurrentThread.Join(500);
        }
    }
}
