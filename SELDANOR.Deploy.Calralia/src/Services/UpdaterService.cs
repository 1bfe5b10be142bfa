/*
 * Reports the installed version, answers liveness checks with true, and starts an update through
 * Updater.
 */
namespace SELDANOR.Deploy.Calralia.Services
{
    public class UpdaterService : IUpdaterService
    {
        #region Methods
        public string GetInstalledVersion()
        {
            return Configuration.GetInstalledVersion;
        }

        public bool IsWorking()
        {
            return true;
        }

        public void Update()
        {
            new Updater().Update();
        }
        #endregion Methods
    }
}
