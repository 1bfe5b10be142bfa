/*
 * Runs database package jobs (generate, FTP upload, install from local, master or FTP sources,
 * delete) as background thread-pool work items, each tracked under a Guid in one shared in-memory
 * dictionary. Each public job method registers a Running entry, queues its work and returns the id
 * at once; callers poll GetTaskStatus with that id for status and new log lines. The generation
 * job's entry doubles as the package record: later jobs look it up by packageGenerationTaskId to
 * read its "PackageFilePath" and "FTPRelativeFilePath" parameters. A package job must therefore
 * reach a status other than Failed, Running or Pending before upload, install or download can use
 * it, and its entry lives until DeleteDatabasePackage removes it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Threading;
using SELDANOR.Automation.Sql;
using SELDANOR.Common;
using SELDANOR.Common.Extensions;
using SELDANOR.Data;
using SELDANOR.Deploy;
using SELDANOR.Deploy.Calralia.DL;
using SELDANOR.Deploy.Calralia;
using SELDANOR.Deploy.Raj.Consumer;
using SELDANOR.FTP;
using SELDANOR.Logger;
using SELDANOR.Platform.Entities.CopyAction;
using SELDANOR.Platform.Entities.Tasks;

namespace SELDANOR.Deploy.Calralia
{
    /// <summary>
    /// Process-wide singleton: the private constructor leaves Instance as the only way in, so every
    /// caller shares one task dictionary.
    /// </summary>
    public class DatabaseEngine
    {
        private static readonly DatabaseEngine instance = new DatabaseEngine();
        public static DatabaseEngine Instance => instance;

        /// <summary>
        /// Keyed by task id; read and written concurrently by callers and worker threads, hence a
        /// ConcurrentDictionary. Entries are only removed by DeleteDatabasePackage.
        /// </summary>
        private ConcurrentDictionary<Guid, Task> tasks = new ConcurrentDictionary<Guid, Task>();

        private DatabaseEngine()
        {
        }

        /// <summary>
        /// Returns the new task id before generation starts; the produced file path is stored on
        /// this same task as "PackageFilePath", making the returned id the package id used by the
        /// other methods.
        /// </summary>
        public Guid GenerateDatabasePackage(ConnectionData connectionData,    
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.SchemaCompare)
        {
            var taskId = GenerateTaskId();

            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    try
                    {
                        AddLog(taskId, "Calralia: Generating package...");

                        var databaseManager = new DatabasesManager(connectionData);
                        var package = databaseManager.GenerateDatabasePackage(p => AddLog(taskId, p.Message), strategy);

                        // Stored before the status flips to Completed, so a poller that sees
                        // Completed can already read the path.
                        tasks[taskId].SetParameter("PackageFilePath", package);

                        SetTaskStatus(taskId, TaskStatus.Completed);

                    }
                    catch (Exception e)
                    {
                        AddLog(taskId, e.GetAllMessages(), LogEntryTypes.Error);

                        SetTaskStatus(taskId, TaskStatus.Failed);
                    }
                });

            return taskId;
        }

        public Guid UploadPackageToFtp(Guid packageGenerationTaskId, ClientFTP clientFtp)
        {
            var taskId = GenerateTaskId();

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    AddLog(taskId, "Calralia: Uploading package...");

                    // Certificate validation follows the SSL flag, so validation is on exactly
                    // when SSL is enabled.
                    FTPClient ftpClient = new FTPClient(clientFtp.ConnectionInfo.Host, clientFtp.ConnectionInfo.Username, clientFtp.ConnectionInfo.Password)
                    {
                        ConnectionInfo =
                        {
                            EnableSsl = clientFtp.ConnectionInfo.EnableSsl,
                            ValidateCertificate = clientFtp.ConnectionInfo.EnableSsl
                        }
                    };

                    var fullFileName = string.Empty;

                    if (tasks.ContainsKey(packageGenerationTaskId))
                    {
                        // CanUseDatabasePackage either returns true or throws, so an unusable
                        // package fails this upload task with its message.
                        if (CanUseDatabasePackage(packageGenerationTaskId))
                        {
                            fullFileName = tasks[packageGenerationTaskId].GetParameter("PackageFilePath");
                        }
                    }
                    else
                    {
                        throw new HandledException("Calralia doesn't have the requested package!");
                    }

                    var destinationFolder = Path.Combine(clientFtp.Environment, packageGenerationTaskId.ToString());
                    // Upload progress is logged roughly once per 10% band rather than on every
                    // callback.
                    var nextLoggedProgress = 10;

                    ftpClient.CreateDirectory(destinationFolder);
                    ftpClient.UploadFile(fullFileName, destinationFolder,
                        progress =>
                        {
                            var currentPercentage = (int)Math.Floor(progress);
                            if (currentPercentage >= nextLoggedProgress)
                            {
                                AddLog(taskId, $"Calralia: Upload progress: {currentPercentage}%");
                                // Moves the threshold to the next multiple of ten above the
                                // current value; e.g. progress 23.7 floors to 23, logs "23%", and
                                // sets the next threshold to 23/10*10+10 = 30.
                                nextLoggedProgress = currentPercentage / 10 * 10 + 10;
                            }
                        }
                    );

                    var fileName = Path.GetFileName(fullFileName);
                    // Read later by GetFTPDatabaseRelativePath with the same package id.
                    tasks[packageGenerationTaskId].SetParameter("FTPRelativeFilePath", Path.Combine(destinationFolder, fileName));

                    SetTaskStatus(taskId, TaskStatus.Completed);
                }
                catch (Exception e)
                {
                    AddLog(taskId, e.GetAllMessages(), LogEntryTypes.Error);

                    SetTaskStatus(taskId, TaskStatus.Failed);
                }
            });


            return taskId;
        }

        /// <summary>
        /// Installs a package into the target database. If this node tracks packageGenerationTaskId
        /// the local file is used; otherwise the package is streamed from the master service
        /// through processorUrl into a fresh temporary folder.
        /// </summary>
        public Guid InstallDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string processorUrl,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.SchemaCompare, bool overwrite = false)
        {
            var taskId = GenerateTaskId();

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var filePath = string.Empty;


                    if (tasks.ContainsKey(packageGenerationTaskId))
                    {
                        if (CanUseDatabasePackage(packageGenerationTaskId))
                        {
                            filePath = tasks[packageGenerationTaskId].GetParameter("PackageFilePath");

                            AddLog(taskId, "Calralia: Has package of " + connectionData.Database + "...");
                        }
                    }
                    else
                    {
                        AddLog(taskId, "Calralia: Downloading package for " + connectionData.Database + "...");

                        using (var fileStream = new StreamServiceConsumer(ConfigurationManager.AppSettings["DeployMasterAddress:IP"], processorUrl).GetPackageStream(packageGenerationTaskId))
                        {
                            // Each download gets its own folder of
                            // Configuration.DatabasePath/<database>/<new Guid> and a Guid file
                            // name, so concurrent downloads for the same database never share a
                            // path.
                            var tempPath = Path.Combine(Configuration.DatabasePath, connectionData.Database, Guid.NewGuid().ToString());
                            Directory.CreateDirectory(tempPath);
                            filePath = Path.Combine(tempPath, Guid.NewGuid().ToString());

                            FileDownloader.DownloadFile(filePath, fileStream, 61440);
                        }

                        // The downloaded path is recorded on this install task, not under
                        // packageGenerationTaskId.
                        tasks[taskId].SetParameter("PackageFilePath", filePath);
                    }

                    AddLog(taskId, "Calralia: Installing " + connectionData.Database + "...");

                    var databaseUpdater = new DatabaseUpdater();
                    // Progress messages from the updater are forwarded into this task's log as
                    // they arrive.
                    databaseUpdater.UpdateDatabase(filePath, connectionData, p => AddLog(taskId, p.Message), strategy, overwrite);

                    SetTaskStatus(taskId, TaskStatus.Completed);
                }
                catch (Exception e)
                {
                    AddLog(taskId, e.GetAllMessages(), LogEntryTypes.Error);

                    SetTaskStatus(taskId, TaskStatus.Failed);
                }
            });

            return taskId;
        }

        /// <summary>
        /// Installs a package found by one of three sources in order: a package tracked by this
        /// node, a file already present at filePath, or a remote file fetched through the master
        /// service and then removed there.
        /// </summary>
        public Guid InstallFTPDatabasePackage(Guid packageGenerationTaskId, ConnectionData connectionData, string filePath,
            DatabaseDeploymentStrategy strategy = DatabaseDeploymentStrategy.SchemaCompare, bool overwrite = false)
        {
            var taskId = GenerateTaskId();

            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    var downloadedFilePath = string.Empty;

                    if (tasks.ContainsKey(packageGenerationTaskId))
                    {
                        if (CanUseDatabasePackage(packageGenerationTaskId))
                        {
                            downloadedFilePath = tasks[packageGenerationTaskId].GetParameter("PackageFilePath");
                        }
                    }
                    else
                    {
                        //check if datadeploy is running locally
                        if (File.Exists(filePath))
                        {
                            downloadedFilePath = filePath;
                        }
                        else
                        {
                            AddLog(taskId, "Calralia: Getting package for " + connectionData.Database + "...");

                            // No processor URL is passed here; the stream is requested by file
                            // path instead of package id.
                            using (var fileStream = new StreamServiceConsumer(ConfigurationManager.AppSettings["DeployMasterAddress:IP"], null).GetFileStream(filePath))
                            {
                                var tempPath = Path.Combine(Configuration.DatabasePath, connectionData.Database, Guid.NewGuid().ToString());
                                Directory.CreateDirectory(tempPath);
                                downloadedFilePath = Path.Combine(tempPath, Guid.NewGuid().ToString());

                                FileDownloader.DownloadFile(downloadedFilePath, fileStream, 61440);
                            }

                            //delete external ftp file
                            try
                            {
                                DeployMasterServiceCommunicator.DeleteFile(filePath);
                            }
                            catch (Exception e)
                            {
                                Log.Error(e);
                            }
                        }
                        tasks[taskId].SetParameter("PackageFilePath", downloadedFilePath);
                    }

                    var databaseUpdater = new DatabaseUpdater();
                    AddLog(taskId, "Calralia: Installing " + connectionData.Database + "...");
                    databaseUpdater.UpdateDatabase(downloadedFilePath, connectionData, p => AddLog(taskId, p.Message), strategy, overwrite);

                    AddLog(taskId, "Calralia: Deleting file from ftp...");
                    // Deletes the file at downloadedFilePath whichever branch produced it, so it
                    // also applies to a file found locally at filePath or to the tracked package
                    // file.
                    File.Delete(downloadedFilePath);

                    SetTaskStatus(taskId, TaskStatus.Completed);
                }
                catch (Exception e)
                {
                    AddLog(taskId, e.GetAllMessages(), LogEntryTypes.Error);

                    SetTaskStatus(taskId, TaskStatus.Failed);
                }
            });

            return taskId;
        }

        /// <summary>
        /// Returns the FTP path recorded by UploadPackageToFtp, or an empty string when the id is
        /// unknown; a known id whose upload has not finished yields whatever GetParameter returns
        /// for an unset key.
        /// </summary>
        public string GetFTPDatabaseRelativePath(Guid packageGenerationTaskId)
        {
            var ftpRelativeFilePath = string.Empty;
            if (tasks.ContainsKey(packageGenerationTaskId))
            {
                ftpRelativeFilePath = tasks[packageGenerationTaskId].GetParameter("FTPRelativeFilePath");
            }
            return ftpRelativeFilePath;
        }

        /// <summary>
        /// Queues removal of the package file and its task entry. An unknown package id does
        /// nothing and logs nothing; the tracking task created here has no id returned to the
        /// caller.
        /// </summary>
        public void DeleteDatabasePackage(Guid packageGenerationTaskId)
        {
            var taskId = GenerateTaskId();

            ThreadPool.QueueUserWorkItem(
                delegate
                {
                    try
                    {
                        if (tasks.ContainsKey(packageGenerationTaskId))
                        {
                            AddLog(taskId, "Calralia: Deleting package...");
                            var packagePath = tasks[packageGenerationTaskId].GetParameter("PackageFilePath");

                            // Missing path and missing file are reported as failures on the delete
                            // task, and the package entry is then kept.
                            if (string.IsNullOrWhiteSpace(packagePath))
                            {
                                throw new HandledException("Parameter PackageFilePath not defined.");
                            }

                            if (!File.Exists(packagePath))
                            {
                                throw new HandledException("Package file does not exist at expected path.");
                            }

                            File.Delete(packagePath);
                            Task removedTask;
                            // Removing the entry makes later lookups by this package id fall
                            // through to the "not tracked" branches of the other methods.
                            tasks.TryRemove(packageGenerationTaskId, out removedTask);

                            SetTaskStatus(taskId, TaskStatus.Completed);
                        }
                    }
                    catch (Exception e)
                    {
                        AddLog(taskId, e.GetAllMessages(), LogEntryTypes.Error);

                        SetTaskStatus(taskId, TaskStatus.Failed);
                    }
                });
        }

        #region private

        /// <summary>
        /// Registers the entry as Running before any work is queued, so a caller polling right
        /// after the method returns already finds the task.
        /// </summary>
        private Guid GenerateTaskId()
        {
            if (tasks == null)
            {
                tasks = new ConcurrentDictionary<Guid, Task>();
            }

            var id = Guid.NewGuid();

            // TryAdd fails only if the Guid already exists, which is reported as an error instead
            // of overwriting another task.
            if (!tasks.TryAdd(id, new Task { Id = id, Status = TaskStatus.Running }))
            {
                throw new HandledException("Unable to create task.");
            }

            return id;
        }

        /// <summary>
        /// Opens the package read-only for streaming; the caller owns and must dispose the returned
        /// stream. Since CanUseDatabasePackage throws rather than returning false, the null branch
        /// is never reached.
        /// </summary>
        public Stream DownloadDatabasePackage(Guid taskId)
        {
            return CanUseDatabasePackage(taskId) ? new FileStream(tasks[taskId].GetParameter("PackageFilePath"), FileMode.Open, FileAccess.Read) : null;
        }

        /// <summary>
        /// Usability check shared by upload, install, download and HasFTPDatabasePackage: returns
        /// true only when the task exists, has a status other than Failed, Running or Pending,
        /// names a package path, and that file is present; every other case throws a
        /// HandledException with the reason.
        /// </summary>
        public bool CanUseDatabasePackage(Guid taskId)
        {
            var status = GetTaskStatus(taskId);
            if (status == null)
            {
                throw new HandledException("Task was not identified.");
            }

            switch (status.Status)
            {
                case TaskStatus.Failed:
                    throw new HandledException("Task was finished with error. No package was created.");
                case TaskStatus.Running:
                    throw new HandledException("Task is still in progress.");
                case TaskStatus.Pending:
                    throw new HandledException("Task is still in queue.");

            }

            var packagePath = tasks[taskId].GetParameter("PackageFilePath");

            if (string.IsNullOrWhiteSpace(packagePath))
            {
                throw new HandledException("Parameter PackageFilePath not defined.");
            }

            if (!File.Exists(packagePath))
            {
                throw new HandledException("Package file does not exist at expected path.");
            }
            return true;
        }

        /// <summary>
        /// Snapshot of a task for pollers. logIndex lets a caller fetch only entries it has not
        /// seen: with 12 entries and logIndex 8 the result holds entries 9 to 12. Returns null when
        /// the id is not tracked.
        /// </summary>
        public TaskProgress GetTaskStatus(Guid taskId, int logIndex = 0)
        {
            if (tasks == null || !tasks.ContainsKey(taskId))
            {
                return null;
            }

            var task = tasks[taskId];

            if (task == null)
            {
                return null;
            }

            if (task.LogEntries == null)
            {
                task.LogEntries = new LogEntriesKeeper();
            }

            // Locks the same keeper AddLog locks, so the copy is never taken while a worker thread
            // is appending.
            lock (task.LogEntries)
            {
                return new TaskProgress
                {
                    TaskId = taskId,
                    Status = task.Status,
                    Logs = task.LogEntries?.Entries != null ? new List< LogEntry>(task.LogEntries.Entries.Skip(logIndex)) : null
                };
            }
        }

        /// <summary>
        /// Blank messages and unknown task ids are silently ignored, so workers can log freely even
        /// after their entry has been removed.
        /// </summary>
        private void AddLog(Guid taskId, string message, LogEntryTypes type = LogEntryTypes.Info)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }

            Task task;
            if (!tasks.TryGetValue(taskId, out task))
            {
                return;
            }

            if (task.LogEntries == null)
            {
                task.LogEntries = new LogEntriesKeeper();
            }

            lock (task.LogEntries)
            {
                task.LogEntries.AddLog(message, type);
            }
        }

        /// <summary>
        /// Unknown ids are ignored; the status write itself is not locked.
        /// </summary>
        private void SetTaskStatus(Guid taskId, TaskStatus status)
        {
            Task task;
            if (!tasks.TryGetValue(taskId, out task))
            {
                return;
            }

            task.Status = status;
        }

        /// <summary>
        /// The ContainsKey guard turns an unknown id into false, but a known package that is not
        /// usable still makes CanUseDatabasePackage throw.
        /// </summary>
        public bool HasFTPDatabasePackage(Guid taskId)
        {
            return tasks.ContainsKey(taskId) && CanUseDatabasePackage(taskId);
        }
        #endregion
    }
}
