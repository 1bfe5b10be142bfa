using System;
using System.ServiceModel;
using SELDANOR.IIS;
using System.IO;
using System.ServiceModel.Channels;
using SELDANOR.Common;
using SELDANOR.Logger;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Security;
using SELDANOR.Automation.Sql;
using System.IO.Compression;
using SELDANOR.Data;
using SELDANOR.Deploy.Calralia.Services;
using System.Transactions;

namespace SELDANOR.Deploy.Calralia.Services
{
    /// <summary>
    /// The package comes back as a raw stream rather than a buffered message. The task id must be
    /// one returned by GenerateDatabasePackage. The caller owns the returned stream and has to
    /// close it.
    /// </summary>
    [ServiceContract(Namespace = "http://services.example")]
    public interface IStreamService
    {
        /// <summary>
        /// Download DB package(for download all database for a specific version)
        /// </summary>
        /// <param name="taskId">The package generation task id.</param>
        [OperationContract]
        System.IO.Stream DownloadDatabasePackage(Guid taskId);
    }
}
