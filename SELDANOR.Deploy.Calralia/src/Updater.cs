/*
 * Starts a Chocolatey package upgrade on a thread-pool thread, so Update returns at once and any
 * failure shows only in the log.
 */
using SELDANOR.Common;
using SELDANOR.Logger;
using System;
using System.Threading;


namespace SELDANOR.Deploy.Calralia
{
    public class Updater
    {
        public void Update()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    // Runs through cmd /C with a fixed path to choco.exe; the -y flag answers
                    // prompts, so no console input is needed.
                    SELDANOR.Common.Shell.ExecuteShellCommand("cmd", "/C C:\\ProgramData\\chocolatey\\bin\\choco.exe upgrade rs-deploy-calralia -y");
                }
                catch (Exception e)
                {
                    Log.Error(e);
                }
            });
        }
    }
}
