/*
 * Exposes a task's database package as a stream over WCF, taken from DatabaseEngine.Instance.
 */
using System;
using System.IO;
using System.ServiceModel;

namespace SELDANOR.Deploy.Calralia.Services
{
    public class StreamService : IStreamService
    {
        [OperationBehavior(AutoDisposeParameters = true)]
        public Stream DownloadDatabasePackage(Guid taskId)
        {
            return DatabaseEngine.Instance.DownloadDatabasePackage(taskId);
        }
    }
}
